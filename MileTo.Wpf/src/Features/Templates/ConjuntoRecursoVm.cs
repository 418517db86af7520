/*
 * Wraps one ConjuntoRecursoRow for grid editing: every setter writes straight into the row, raises
 * change notifications and calls onChanged, and edits that change structure (role, master link,
 * formula) also call onStructureChanged so sibling rows can refresh. The role is not stored but
 * derived: a non-blank MaestroId makes the row a slave, a non-blank Operacion makes it an
 * operation, and neither makes it a master. The optional callbacks supply catalog lookup, the
 * valid masters for this row, user messages and the sibling rows used to check formulas; when one
 * is null its feature is skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Templates;

/// <summary>
/// Pairs a master row id with the text shown for it in the master choice list.
/// </summary>
public sealed class MaestroOptionVm
{
    public MaestroOptionVm(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public string Id { get; }
    public string Label { get; }
}

public sealed class ConjuntoRecursoVm : ViewModelBase
{
    /// <summary>
    /// The row is edited in place, so changes are visible to whoever owns the row without any
    /// copy-back step.
    /// </summary>
    private readonly ConjuntoRecursoRow source;
    private readonly Action onChanged;
    private readonly Func<string, MaterialRow?>? lookupMaterial;
    private readonly Func<string, IReadOnlyList<MaestroOptionVm>>? maestroOptions;
    /// <summary>
    /// Kept as one instance and synced item by item, so a bound list keeps its items instead of
    /// being handed a new collection.
    /// </summary>
    private readonly ObservableCollection<MaestroOptionVm> maestrosDisponibles = new();
    private readonly Action? onStructureChanged;
    private readonly Action<string>? notify;
    private readonly Func<IReadOnlyList<ConjuntoRecursoRow>>? getRecursos;

    public ConjuntoRecursoVm(
        ConjuntoRecursoRow source,
        Action onChanged,
        Func<string, MaterialRow?>? lookupMaterial = null,
        Func<string, IReadOnlyList<MaestroOptionVm>>? maestroOptions = null,
        Action? onStructureChanged = null,
        Action<string>? notify = null,
        Func<IReadOnlyList<ConjuntoRecursoRow>>? getRecursos = null)
    {
        this.source = source;
        this.onChanged = onChanged;
        this.lookupMaterial = lookupMaterial;
        this.maestroOptions = maestroOptions;
        this.onStructureChanged = onStructureChanged;
        this.notify = notify;
        this.getRecursos = getRecursos;
    }

    public ConjuntoRecursoRow Source => source;

    public string Id => source.Id;

    /// <summary>
    /// If both fields are set, EsEsclavo and EsOperacion are both true while Rol reports
    /// "Operación" because it checks EsOperacion first.
    /// </summary>
    public bool EsEsclavo => !string.IsNullOrWhiteSpace(source.MaestroId);
    public bool EsMaestro => !EsEsclavo && string.IsNullOrWhiteSpace(source.Operacion);
    public bool EsOperacion => !string.IsNullOrWhiteSpace(source.Operacion);

    public string Rol
    {
        get => EsOperacion ? "Operación" : (EsEsclavo ? "Esclavo" : "Maestro");
        // An unknown value returns without any change or notification.
        set
        {
            var v = (value ?? "").Trim();
            // Choosing the current role, in any letter case, is a no-op.
            if (string.Equals(v, Rol, StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(v, "Esclavo", StringComparison.OrdinalIgnoreCase))
            {
                // A slave links to the first master offered for this row; with no options, the
                // message is shown and Rol is re-raised so the bound control snaps back to the old
                // role.
                var opciones = maestroOptions?.Invoke(source.Id) ?? Array.Empty<MaestroOptionVm>();
                if (opciones.Count == 0)
                {
                    notify?.Invoke("No hay materiales maestros disponibles: marca primero una fila como Maestro.");
                    OnPropertyChanged(nameof(Rol));
                    return;
                }
                source.Operacion = "";
                source.MaestroId = opciones[0].Id;
                notify?.Invoke($"Vinculada a «{opciones[0].Label}»: cambia «Dividir de» si necesitas otro maestro.");
            }
            else if (string.Equals(v, "Maestro", StringComparison.OrdinalIgnoreCase))
            {
                source.Operacion = "";
                source.MaestroId = "";
            }
            else if (string.Equals(v, "Operación", StringComparison.OrdinalIgnoreCase))
            {
                // Switching to operation keeps any formula already in the row; the hint appears
                // only when it is blank.
                source.MaestroId = "";
                if (string.IsNullOrWhiteSpace(source.Operacion))
                    notify?.Invoke("Escribe la fórmula en la columna Operación (ej. PAZ * 2 + TEEG500).");
            }
            else return;

            // Own bindings are refreshed first, then the owner is told about the edit, then about
            // the structural change.
            NotifyStructureChanged();
            onChanged();
            onStructureChanged?.Invoke();
        }
    }

    public string Operacion
    {
        get => source.Operacion ?? "";
        set
        {
            var normalized = value ?? "";
            // Null counts as empty, and the comparison is exact, so a change in letter case alone
            // is stored.
            if (string.Equals(normalized, source.Operacion ?? "", StringComparison.Ordinal)) return;
            source.Operacion = normalized;
            OnPropertyChanged(nameof(Operacion));
            // Validation only warns; an invalid formula is still stored and propagated. Setting a
            // formula does not clear MaestroId.
            if (!string.IsNullOrWhiteSpace(normalized))
                ValidarFormulaOperacion(normalized);
            NotifyStructureChanged();
            onChanged();
            onStructureChanged?.Invoke();
        }
    }

    /// <summary>
    /// Every sibling code becomes a variable set to 0, so the check is about syntax and names
    /// rather than amounts; codes that normalize to empty are skipped and the first of any
    /// duplicate key wins. For example, with siblings PAZ and TEEG500, "PAZ * 2 + TEEG500" is
    /// evaluated with both names bound to 0.
    /// </summary>
    private void ValidarFormulaOperacion(string formula)
    {
        var diccionario = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var otro in getRecursos?.Invoke() ?? Array.Empty<ConjuntoRecursoRow>())
        {
            var key = OperacionFilaService.NormalizeVariableKey(otro.Codigo);
            if (key.Length == 0) continue;
            if (!diccionario.ContainsKey(key))
                diccionario[key] = 0m;
        }

        var result = QuantityFormulaService.Evaluate(formula, diccionario);
        if (!result.Success)
            notify?.Invoke($"Operación inválida: {result.Error}");
    }

    public string MaestroId
    {
        get => source.MaestroId ?? "";
        set
        {
            var nuevo = (value ?? "").Trim();
            // A non-empty id must be one of this row's master options, compared
            // case-insensitively; with no maestroOptions callback every non-empty id is refused.
            // An empty id is always accepted and unlinks the row.
            if (nuevo.Length > 0 && !(maestroOptions?.Invoke(source.Id) ?? Array.Empty<MaestroOptionVm>())
                    .Any(o => string.Equals(o.Id, nuevo, StringComparison.OrdinalIgnoreCase)))
            {
                notify?.Invoke("Ese recurso no puede ser maestro: elige una fila maestro de esta plantilla.");
                // Re-raising makes the bound control fall back to the stored id after the refusal.
                NotifyStructureChanged();
                return;
            }
            if (string.Equals(nuevo, source.MaestroId ?? "", StringComparison.Ordinal)) return;
            source.MaestroId = nuevo;
            NotifyStructureChanged();
            onChanged();
            onStructureChanged?.Invoke();
        }
    }

    public IReadOnlyList<MaestroOptionVm> MaestrosDisponibles => maestrosDisponibles;

    /// <summary>
    /// Brings the cache in line with the current options. Removal runs backwards so RemoveAt does
    /// not shift indices that are still to be checked. New ids are appended, and entries whose
    /// label changed are replaced. For example, cache [A,B] with options [B',C], where only B's
    /// label differs, becomes [B] after removal, then [B'] after replacement, then [B',C].
    /// </summary>
    private void ActualizarMaestrosDisponibles()
    {
        var opciones = maestroOptions?.Invoke(source.Id) ?? Array.Empty<MaestroOptionVm>();

        for (var i = maestrosDisponibles.Count - 1; i >= 0; i--)
        {
            if (!opciones.Any(o => string.Equals(o.Id, maestrosDisponibles[i].Id, StringComparison.OrdinalIgnoreCase)))
                maestrosDisponibles.RemoveAt(i);
        }

        foreach (var option in opciones)
        {
            var index = -1;
            for (var i = 0; i < maestrosDisponibles.Count; i++)
            {
                if (!string.Equals(maestrosDisponibles[i].Id, option.Id, StringComparison.OrdinalIgnoreCase)) continue;
                index = i;
                break;
            }

            if (index < 0)
                maestrosDisponibles.Add(option);
            else if (!string.Equals(maestrosDisponibles[index].Label, option.Label, StringComparison.Ordinal))
                maestrosDisponibles[index] = option;
        }
    }

    /// <summary>
    /// The value shown is Espaciamiento in Conteo mode and Factor otherwise.
    /// </summary>
    public decimal PasoFactor
    {
        get => source.TipoCalculo == TipoCalculoParametrico.Conteo ? source.Espaciamiento : source.Factor;
        set
        {
            // In Conteo mode, going through Espaciamiento applies its clamp, so an entry of 0 is
            // stored as 1.
            if (source.TipoCalculo == TipoCalculoParametrico.Conteo)
                Espaciamiento = value;
            else if (source.Factor != value)
            {
                source.Factor = value;
                OnPropertyChanged(nameof(PasoFactor));
                OnPropertyChanged(nameof(Factor));
                onChanged();
            }

            // Raised on every path so a bound editor re-reads the stored value, such as the
            // clamped spacing, which the Espaciamiento setter does not announce under this name.
            OnPropertyChanged(nameof(PasoFactor));
        }
    }

    /// <summary>
    /// Public so the owner can refresh this row when other rows change which masters exist; the
    /// cache is synced before MaestrosDisponibles is raised.
    /// </summary>
    public void NotifyStructureChanged()
    {
        ActualizarMaestrosDisponibles();
        OnPropertyChanged(nameof(Rol));
        OnPropertyChanged(nameof(MaestroId));
        OnPropertyChanged(nameof(EsEsclavo));
        OnPropertyChanged(nameof(EsMaestro));
        OnPropertyChanged(nameof(EsOperacion));
        OnPropertyChanged(nameof(Operacion));
        OnPropertyChanged(nameof(MaestrosDisponibles));
    }

    public ApuTipoRecurso Tipo
    {
        get => source.Tipo;
        set
        {
            if (source.Tipo == value) return;
            source.Tipo = value;
            OnPropertyChanged(nameof(Tipo));
            onChanged();
        }
    }

    public string Codigo
    {
        get => source.Codigo;
        set
        {
            if (source.Codigo == value) return;
            source.Codigo = value ?? "";
            OnPropertyChanged(nameof(Codigo));
            // A catalog match overwrites Descripcion and Unidad; when there is no match, both are
            // left as typed.
            if (lookupMaterial is not null
                && lookupMaterial(source.Codigo) is { } catalog)
            {
                source.Descripcion = catalog.Descripcion;
                source.Unidad = catalog.Unidad;
                OnPropertyChanged(nameof(Descripcion));
                OnPropertyChanged(nameof(Unidad));
            }

            onChanged();
        }
    }

    public string Descripcion
    {
        get => source.Descripcion;
        set
        {
            if (source.Descripcion == value) return;
            source.Descripcion = value ?? "";
            OnPropertyChanged(nameof(Descripcion));
            onChanged();
        }
    }

    public string Unidad
    {
        get => source.Unidad;
        set
        {
            if (source.Unidad == value) return;
            source.Unidad = value ?? "";
            OnPropertyChanged(nameof(Unidad));
            onChanged();
        }
    }

    public decimal Rendimiento
    {
        get => source.Rendimiento;
        set
        {
            if (source.Rendimiento == value) return;
            source.Rendimiento = value;
            OnPropertyChanged(nameof(Rendimiento));
            onChanged();
        }
    }

    public decimal Factor
    {
        get => source.Factor;
        set
        {
            if (source.Factor == value) return;
            source.Factor = value;
            OnPropertyChanged(nameof(Factor));
            onChanged();
        }
    }

    public decimal PrecioUf
    {
        get => source.PrecioUf;
        set
        {
            if (source.PrecioUf == value) return;
            source.PrecioUf = value;
            OnPropertyChanged(nameof(PrecioUf));
            onChanged();
        }
    }

    public decimal MermaPct
    {
        get => source.MermaPct;
        set
        {
            if (source.MermaPct == value) return;
            source.MermaPct = value;
            OnPropertyChanged(nameof(MermaPct));
            onChanged();
        }
    }

    public TipoCalculoParametrico TipoCalculo
    {
        get => source.TipoCalculo;
        set
        {
            if (source.TipoCalculo == value) return;
            source.TipoCalculo = value;
            OnPropertyChanged(nameof(TipoCalculo));
            // Entering Conteo with a spacing of zero or less sets it to 1, so the step is never
            // non-positive. PasoFactor is raised on every switch because its backing field
            // changes.
            if (value == TipoCalculoParametrico.Conteo && source.Espaciamiento <= 0m)
                source.Espaciamiento = 1m;
            OnPropertyChanged(nameof(Espaciamiento));
            OnPropertyChanged(nameof(PasoFactor));
            onChanged();
        }
    }

    public decimal Espaciamiento
    {
        get => source.Espaciamiento;
        set
        {
            if (source.Espaciamiento == value) return;
            // Values of zero or less are stored as 1. The check above compares the raw value, so
            // typing 0 when 1 is already stored still calls onChanged.
            source.Espaciamiento = value <= 0m ? 1m : value;
            OnPropertyChanged(nameof(Espaciamiento));
            onChanged();
        }
    }
}
