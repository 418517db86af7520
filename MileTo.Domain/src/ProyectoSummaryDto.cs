/*
 * Summary of a project, where the client and timestamp fields may be null.
 */
using System;

namespace MileTo
{
    public record ProyectoSummaryDto(
        string Id,
        string Nombre,
        string? ClienteRut,
        string? ClienteRazonSocial,
        DateTime? CreatedAt,
        DateTime? UpdatedAt);
}
