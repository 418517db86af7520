/*
 * Names the two workbook scopes, estimate and accounting, as an enum.
 */
using System.Text.Json.Serialization;

namespace MileTo;

/// <summary>
/// Estimate is 0, so an unset scope defaults to Estimate.
/// </summary>
public enum WorkbookScope { Estimate, Accounting }

