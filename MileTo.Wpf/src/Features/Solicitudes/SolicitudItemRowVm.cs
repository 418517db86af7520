/*
 * Editable view model for one request line that wraps a stored row and keeps its parent view model
 * in step. Each change to an editable field is saved through the parent, a material code fills in
 * blank details from the parent's catalogue, and the description drives autocomplete suggestions.
 * The constructor copies stored values straight into backing fields. ToRow turns the current state
 * back into a row, with blank header fields falling back to the parent's current request values.
 */
using System.Collections.Generic;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Solicitudes;

public sealed class SolicitudItemRowVm : ViewModelBase
{
    /// <summary>
    /// The owner used for catalogue lookups, searches and session saves. Every setter and both
    /// fallbacks depend on it.
    /// </summary>
    private readonly SolicitudesViewModel parent;

    private string codigo = "";
    private string descripcion = "";
    private string unidad = "UN";
    private decimal cantidad = 1.0m;
    private string link = "";
    private string observaciones = "";

    public string Id { get; }
    public string Tipo { get; }
    public string Codigo
    {
        get => codigo;
        set
        {
            if (SetProperty(ref codigo, value))
            {
                // The lookup runs only for rows whose Tipo is exactly "Material". Codes on other
                // types are kept as typed.
                if (!string.IsNullOrWhiteSpace(value) && Tipo == "Material")
                {
                    var found = parent.FindMaterialByCode(value);
                    if (found != null)
                    {
                        // Existing text is kept, and the unit is replaced only when blank or still
                        // the "UN" default. Because these go through the setters, one code change
                        // can cause up to three session saves and a suggestion refresh.
                        if (string.IsNullOrWhiteSpace(descripcion))
                        {
                            Descripcion = found.Descripcion;
                        }
                        if (string.IsNullOrWhiteSpace(unidad) || unidad == "UN")
                        {
                            Unidad = found.Unidad;
                        }
                    }
                }
                // This save comes after the auto-fill, so the session holds the code together with
                // its filled description and unit.
                parent.SaveToSession();
            }
        }
    }

    public string Descripcion
    {
        get => descripcion;
        set
        {
            if (SetProperty(ref descripcion, value))
            {
                parent.SaveToSession();
                // Suggestions is recomputed on every read, so these notifications make the view
                // run the search again for the new text.
                OnPropertyChanged(nameof(Suggestions));
                OnPropertyChanged(nameof(ShowSuggestions));
            }
        }
    }

    public string Unidad
    {
        get => unidad;
        set
        {
            if (SetProperty(ref unidad, value))
            {
                parent.SaveToSession();
            }
        }
    }

    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            if (SetProperty(ref cantidad, value))
            {
                parent.SaveToSession();
            }
        }
    }

    public string Link
    {
        get => link;
        set
        {
            if (SetProperty(ref link, value))
            {
                parent.SaveToSession();
            }
        }
    }

    public string Observaciones
    {
        get => observaciones;
        set
        {
            if (SetProperty(ref observaciones, value))
            {
                parent.SaveToSession();
            }
        }
    }

    /// <summary>
    /// These header fields are plain properties: changing them raises no notification and triggers
    /// no session save.
    /// </summary>
    public string SolicitudCodigo { get; set; } = "SM 1";
    public string Fecha { get; set; } = "";
    public string SolicitadoPor { get; set; } = "";
    public string Estado { get; set; } = "Aprobado";

    public List<AutocompleteItem> Suggestions
    {
        get
        {
            // Fewer than two characters returns an empty list, so a single typed letter starts no
            // search. Any Tipo other than "Material" searches EPP instead.
            if (string.IsNullOrWhiteSpace(Descripcion) || Descripcion.Length < 2)
            {
                return [];
            }

            return Tipo == "Material"
                ? parent.SearchMaterials(Descripcion)
                : parent.SearchEpp(Descripcion);
        }
    }

    /// <summary>
    /// Each read runs the search again through Suggestions.
    /// </summary>
    public bool ShowSuggestions => Suggestions.Count > 0;

    public SolicitudItemRowVm(SolicitudesViewModel parent, SolicitudItemRow row)
    {
        this.parent = parent;
        Id = row.Id;
        Tipo = row.Tipo;
        // Fields are written directly rather than through the setters, so building a row neither
        // saves to the session nor runs the code lookup.
        codigo = row.Codigo;
        descripcion = row.Descripcion;
        unidad = row.Unidad;
        cantidad = row.Cantidad;
        link = row.Link;
        observaciones = row.Observaciones;

        // Blank stored values fall back to the parent's current request code, date and requester,
        // and the status defaults to "Aprobado".
        SolicitudCodigo = !string.IsNullOrWhiteSpace(row.SolicitudCodigo) ? row.SolicitudCodigo : parent.CodigoSolicitud;
        Fecha = !string.IsNullOrWhiteSpace(row.Fecha) ? row.Fecha : parent.RequestDate;
        SolicitadoPor = !string.IsNullOrWhiteSpace(row.SolicitadoPor) ? row.SolicitadoPor : parent.RequestedBy;
        Estado = !string.IsNullOrWhiteSpace(row.Estado) ? row.Estado : "Aprobado";
    }

    /// <summary>
    /// Applies the same fallbacks as the constructor, so a header field blanked after loading is
    /// written out with the parent's current value.
    /// </summary>
    public SolicitudItemRow ToRow()
    {
        return new SolicitudItemRow
        {
            Id = Id,
            Tipo = Tipo,
            Codigo = Codigo,
            Descripcion = Descripcion,
            Unidad = Unidad,
            Cantidad = Cantidad,
            Link = Link,
            Observaciones = Observaciones,
            SolicitudCodigo = string.IsNullOrWhiteSpace(SolicitudCodigo) ? parent.CodigoSolicitud : SolicitudCodigo,
            Fecha = string.IsNullOrWhiteSpace(Fecha) ? parent.RequestDate : Fecha,
            SolicitadoPor = string.IsNullOrWhiteSpace(SolicitadoPor) ? parent.RequestedBy : SolicitadoPor,
            Estado = string.IsNullOrWhiteSpace(Estado) ? "Aprobado" : Estado
        };
    }
}
