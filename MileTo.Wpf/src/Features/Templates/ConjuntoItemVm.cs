/*
 * Wraps a ConjuntoElectricoRow for editing in a list. Each string property reads and writes the
 * row's field directly, raises a change notification and then calls the optional callback, so the
 * row stays the only store of values. The Recurso count and the date label are computed from the
 * row on each read, and RefreshRecursoCount must be called after the row's Recursos change.
 */
using System;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Templates;

/// <summary>Row view-model for the conjuntos list.</summary>
public sealed class ConjuntoItemVm : ViewModelBase
{
    private readonly Action onChanged;

    public ConjuntoItemVm(ConjuntoElectricoRow row, Action? onChanged = null)
    {
        Source = row;
        // A no-op default lets every setter call the callback without a null check.
        this.onChanged = onChanged ?? (() => { });
    }

    public ConjuntoElectricoRow Source { get; }

    public string Codigo
    {
        get => Source.Codigo;
        set
        {
            // The comparison uses the raw value, so assigning null to a field that is already
            // empty still counts as a change: it stores "" and fires both notifications again.
            if (Source.Codigo != value)
            {
                Source.Codigo = value ?? "";
                OnPropertyChanged();
                onChanged();
            }
        }
    }

    public string Nombre
    {
        get => Source.Nombre;
        set
        {
            if (Source.Nombre != value)
            {
                Source.Nombre = value ?? "";
                OnPropertyChanged();
                onChanged();
            }
        }
    }

    public string TipoConjunto
    {
        get => Source.TipoConjunto;
        set
        {
            if (Source.TipoConjunto != value)
            {
                Source.TipoConjunto = value ?? "";
                OnPropertyChanged();
                onChanged();
            }
        }
    }

    public string Descripcion
    {
        get => Source.Descripcion;
        set
        {
            if (Source.Descripcion != value)
            {
                Source.Descripcion = value ?? "";
                OnPropertyChanged();
                onChanged();
            }
        }
    }

    public string Unidad
    {
        get => Source.Unidad;
        set
        {
            if (Source.Unidad != value)
            {
                Source.Unidad = value ?? "";
                OnPropertyChanged();
                onChanged();
            }
        }
    }

    /// <summary>Number of linked Recursos (read-only count).</summary>
    public int RecursoCount => Source.Recursos?.Count ?? 0;

    /// <summary>Last-updated display string.</summary>
    public string ActualizadoLabel => Source.ActualizadoEn.ToString("dd/MM/yyyy");

    public void RefreshRecursoCount()
    {
        // This only raises the notification; the count is re-read from Source.Recursos, giving 0
        // when that collection is null.
        OnPropertyChanged(nameof(RecursoCount));
    }
}
