/*
 * Detected project file format, with values Unknown 0, Sqlite 1 and LegacyJson 2.
 */
using MileTo;

namespace MileTo;

public enum ProjectFileFormat
{
    Unknown = 0,
    Sqlite = 1,
    LegacyJson = 2
}
