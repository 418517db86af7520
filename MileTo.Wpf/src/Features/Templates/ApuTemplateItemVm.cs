/*
 * Defines the self-describing JSON catalog shape (format tag, version, export time, template rows)
 * and a read-only row view model. The view model passes the fields of an ApuTemplateRow through
 * and shows how many resources its JSON holds.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Templates;

/// <summary>Archivo de catálogo de partidas-plantilla (JSON autocontenido).</summary>
internal sealed class ApuTemplateLibraryFile
{
    public string Format { get; set; } = "MileTo.ApuTemplateLibrary";

    public int Version { get; set; } = 1;

    /// <summary>
    /// Stamped when the object is created; a value present in JSON being read replaces it.
    /// </summary>
    public DateTime ExportedAt { get; set; } = AppClock.Now;

    public List<ApuTemplateRow> Templates { get; set; } = new();
}

/// <summary>Fila read-only del catálogo de plantillas paramétricas.</summary>
public sealed class ApuTemplateItemVm : ViewModelBase
{
    public ApuTemplateItemVm(ApuTemplateRow row)
    {
        Source = row;
        // Counted once here, so a later change to JsonRecursos on the row is not reflected.
        RecursoCount = TryDeserializeCount(row.JsonRecursos);
    }

    public ApuTemplateRow Source { get; }

    public string Nombre => Source.Nombre;

    public string Categoria => Source.Categoria;

    public string Descripcion => Source.Descripcion;

    public string Unidad => Source.Unidad;

    public int RecursoCount { get; }

    public DateTime ActualizadoEn => Source.ActualizadoEn;

    public string ActualizadoLabel => Source.ActualizadoEn.ToString("dd/MM/yyyy");

    private static int TryDeserializeCount(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }

        // Any parse error or a JSON null yields 0, so a damaged row still lists; property names
        // match case-insensitively.
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<List<ApuRecursoRow>>(json!, options)?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }
}
