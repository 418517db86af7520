/*
 * Edits the ordered list of project zones. Rows are loaded sorted by Orden, then added, removed,
 * reordered or toggled, and written back with Orden equal to their list position. A filtered
 * collection view over the same rows drives the searchable grid. Each change to the row collection
 * renumbers rows and raises count and enablement notifications. Row-level Activa and Nombre
 * changes update the counts or re-run the filter. ZonaEditRowVm holds each row's editable state
 * and derives a zone type and badge colours from keywords in its name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class ZonasProyectoViewModel : INotifyPropertyChanged
{
    private ZonaEditRowVm? _selectedRow;

    public ObservableCollection<ZonaEditRowVm> Rows { get; } = new();
    public System.ComponentModel.ICollectionView FilteredRows { get; }

    public ZonasProyectoViewModel()
    {
        // The default view is the one shared by bindings to Rows, so the filter set here applies
        // to them as well.
        FilteredRows = System.Windows.Data.CollectionViewSource.GetDefaultView(Rows);
        FilteredRows.Filter = new System.Predicate<object>(FilterRow);

        // Every add, remove, move or clear renumbers the rows, so Numero tracks position plus one.
        Rows.CollectionChanged += (_, __) =>
        {
            RefreshStatsAndNumbers();
        };
    }

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value)
                return;

            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            FilteredRows.Refresh();
        }
    }

    public ZonaEditRowVm? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Reference comparison, so two rows with equal content are still distinct selections.
            if (ReferenceEquals(_selectedRow, value)) return;
            _selectedRow = value;
            OnPropertyChanged(nameof(SelectedRow));
            OnPropertyChanged(nameof(CanMoveUp));
            OnPropertyChanged(nameof(CanMoveDown));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    public int TotalZonasCount => Rows.Count;
    public int ActivasCount => Rows.Count(r => r.Activa);
    public int InactivasCount => Rows.Count(r => !r.Activa);
    public bool HasNoZonas => Rows.Count == 0;

    public bool CanMoveUp => SelectedRow is not null && Rows.IndexOf(SelectedRow) > 0;
    /// <summary>
    /// The IndexOf &gt;= 0 check covers a selected row that is no longer in Rows.
    /// </summary>
    public bool CanMoveDown => SelectedRow is not null && Rows.IndexOf(SelectedRow) >= 0 && Rows.IndexOf(SelectedRow) < Rows.Count - 1;
    public bool CanDelete => SelectedRow is not null;

    public void CargarZonas(IEnumerable<ZonaProyecto> zonas)
    {
        Rows.Clear();
        // Rows enter by ascending Orden; OrderBy is stable, so ties keep their input order.
        foreach (var z in zonas.OrderBy(z => z.Orden))
        {
            var row = new ZonaEditRowVm(z.Id, z.Nombre, z.Activa);
            row.PropertyChanged += OnRowPropertyChanged;
            Rows.Add(row);
        }

        RefreshStatsAndNumbers();
    }

    public ZonaEditRowVm AgregarZona(string nombre = "")
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            nombre = SugerirSiguienteNombreZona();
        }

        // New ids use the "N" format: 32 hex digits without dashes.
        var row = new ZonaEditRowVm(Guid.NewGuid().ToString("N"), nombre, activa: true);
        row.PropertyChanged += OnRowPropertyChanged;

        Rows.Add(row);
        SelectedRow = row;
        return row;
    }

    /// <summary>
    /// Suggests a name from the last row. "Piso 4" gives "Piso 5", "Sub -2" gives "Sub -3" and a
    /// bare "Subterráneo" gives "Subterráneo -1". Anything else, or an empty list, gives "Piso"
    /// plus the next count.
    /// </summary>
    public string SugerirSiguienteNombreZona()
    {
        if (Rows.Count == 0)
            return "Piso 1";

        var last = Rows[Rows.Count - 1].Nombre.Trim();

        if (string.IsNullOrWhiteSpace(last))
            return $"Piso {Rows.Count + 1}";

        // caso subterráneos tipo -2 → -3
        var negMatch = Regex.Match(last, @"^(.*?)(-\d+)$");
        // The lazy prefix leaves the whole signed trailing number to the second group, and
        // subtracting one deepens it: "-2" becomes "-3".
        if (negMatch.Success && int.TryParse(negMatch.Groups[2].Value, out var negNum))
        {
            var prefix = negMatch.Groups[1].Value;
            return $"{prefix}{negNum - 1}";
        }

        // caso general: número al final del nombre
        var numMatch = Regex.Match(last, @"^(.*?)(\d+)$");
        // A digit run too long for int fails TryParse and falls through to the later cases.
        if (numMatch.Success && int.TryParse(numMatch.Groups[2].Value, out var num))
        {
            var prefix = numMatch.Groups[1].Value;
            return $"{prefix}{num + 1}";
        }

        if (last.Equals("Subterráneo", StringComparison.OrdinalIgnoreCase) ||
            last.Equals("Subterraneo", StringComparison.OrdinalIgnoreCase))
        {
            return "Subterráneo -1";
        }

        return $"Piso {Rows.Count + 1}";
    }

    public void GenerarRangoPisos(string prefijo, int desde, int hasta, bool reemplazarExistentes)
    {
        if (reemplazarExistentes)
            Rows.Clear();

        // Counts up or down inclusively, so both ends are added: prefix "Piso ", 3 down to 1 gives
        // Piso 3, Piso 2, Piso 1. Each AgregarZona call selects its row, leaving the last one
        // selected.
        if (desde <= hasta)
        {
            for (var n = desde; n <= hasta; n++)
                AgregarZona($"{prefijo}{n}");
        }
        else
        {
            for (var n = desde; n >= hasta; n--)
                AgregarZona($"{prefijo}{n}");
        }
    }

    public void QuitarZona(ZonaEditRowVm? row = null)
    {
        var target = row ?? SelectedRow;
        if (target is null) return;

        var idx = Rows.IndexOf(target);
        // Detached so the removed row no longer drives counts or filter refreshes.
        target.PropertyChanged -= OnRowPropertyChanged;
        Rows.Remove(target);

        if (Rows.Count > 0)
        {
            // Selects the row that slid into the removed slot, or the new last row when the end
            // was removed. An idx of -1 clamps to 0.
            var newIdx = Math.Min(Math.Max(idx, 0), Rows.Count - 1);
            SelectedRow = Rows[newIdx];
        }
        else
        {
            SelectedRow = null;
        }
    }

    public void MoveZona(ZonaEditRowVm row, int delta)
    {
        var idx = Rows.IndexOf(row);
        var target = idx + delta;

        // Out-of-range moves are ignored, for example delta -1 on the first row.
        if (idx < 0 || target < 0 || target >= Rows.Count)
            return;

        Rows.Move(idx, target);
        RefreshStatsAndNumbers();
        // The row is usually already selected, making this assignment a no-op; the move buttons'
        // enablement comes from RefreshStatsAndNumbers instead.
        SelectedRow = row;
    }

    public void MoveSelected(int delta)
    {
        if (SelectedRow is null) return;
        MoveZona(SelectedRow, delta);
    }

    public void SetActivasTodas(bool activar)
    {
        foreach (var r in Rows)
            r.Activa = activar;

        RefreshStatsAndNumbers();
    }

    public void RefreshStatsAndNumbers()
    {
        for (var i = 0; i < Rows.Count; i++)
            Rows[i].Numero = i + 1;

        OnPropertyChanged(nameof(TotalZonasCount));
        OnPropertyChanged(nameof(ActivasCount));
        OnPropertyChanged(nameof(InactivasCount));
        OnPropertyChanged(nameof(HasNoZonas));
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
        OnPropertyChanged(nameof(CanDelete));
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ZonaEditRowVm.Activa))
        {
            OnPropertyChanged(nameof(ActivasCount));
            OnPropertyChanged(nameof(InactivasCount));
        }
        else if (e.PropertyName == nameof(ZonaEditRowVm.Nombre))
        {
            FilteredRows.Refresh();
        }
    }

    private bool FilterRow(object item)
    {
        if (string.IsNullOrWhiteSpace(_searchText))
            return true;

        if (item is not ZonaEditRowVm row)
            return false;

        var search = _searchText.Trim();
        // Matches on the plain number, so searching "1" also matches rows 10, 11 and so on.
        if (row.Numero.ToString().Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;

        if (row.Nombre.Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;

        if (row.TipoDisplay.Contains(search, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    public List<ZonaProyecto> ObtenerZonasResultantes()
    {
        var list = new List<ZonaProyecto>();

        // Orden is rewritten as the zero-based position, so the saved order follows the current
        // rows regardless of the loaded Orden values.
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];

            list.Add(new ZonaProyecto
            {
                Id = row.Id,
                Nombre = row.Nombre.Trim(),
                Orden = i,
                Activa = row.Activa
            });
        }

        return list;
    }

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Row state for one zone. Id is fixed and Numero is assigned by the owning list. A change to
/// Nombre or Activa also raises the derived display properties that depend on it.
/// </summary>
public sealed class ZonaEditRowVm : INotifyPropertyChanged
{
    private int _numero;
    private string _nombre;
    private bool _activa;

    public ZonaEditRowVm(string id, string nombre, bool activa)
    {
        Id = id;
        _nombre = nombre ?? string.Empty;
        _activa = activa;
    }

    public string Id { get; }

    public int Numero
    {
        get => _numero;
        set
        {
            if (_numero == value)
                return;

            _numero = value;
            Raise(nameof(Numero));
            Raise(nameof(NumeroDisplay));
        }
    }

    /// <summary>
    /// Pads single digits: 7 shows as "07", 12 as "12", and an unnumbered row as "00".
    /// </summary>
    public string NumeroDisplay => _numero < 10 ? "0" + _numero : _numero.ToString();

    public string Nombre
    {
        get => _nombre;
        set
        {
            // Null is stored as empty, so TipoDisplay and the filter never see a null name.
            var v = value ?? string.Empty;
            if (_nombre == v) return;

            _nombre = v;
            Raise(nameof(Nombre));
            Raise(nameof(TipoDisplay));
            Raise(nameof(TipoBadgeBg));
            Raise(nameof(TipoBadgeBorder));
            Raise(nameof(TipoBadgeFg));
        }
    }

    public bool Activa
    {
        get => _activa;
        set
        {
            if (_activa == value) return;

            _activa = value;
            Raise(nameof(Activa));
            Raise(nameof(EstadoBadgeBg));
            Raise(nameof(EstadoBadgeBorder));
            Raise(nameof(EstadoBadgeFg));
            Raise(nameof(EstadoTexto));
        }
    }

    public void ToggleActiva() => Activa = !Activa;

    public string EstadoTexto => Activa ? "● Activa" : "○ Inactiva";

    public string EstadoBadgeBg => Activa ? "#ECFDF5" : "#F8FAFC";
    public string EstadoBadgeBorder => Activa ? "#A7F3D0" : "#E2E8F0";
    public string EstadoBadgeFg => Activa ? "#059669" : "#94A3B8";

    public string TipoDisplay
    {
        get
        {
            // Checks run in order and the first match wins: a name containing both "sub" and
            // "piso" is Subterráneo. Any name containing "sub" anywhere counts.
            var n = _nombre.Trim();

            if (string.IsNullOrEmpty(n))
                return "Sector";

            if (n.Contains("sub", StringComparison.OrdinalIgnoreCase))
                return "Subterráneo";

            if (n.Contains("azotea", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("cubierta", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("techo", StringComparison.OrdinalIgnoreCase))
                return "Cubierta";

            if (n.Contains("sala", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("tablero", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("shaft", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("bomba", StringComparison.OrdinalIgnoreCase))
                return "Técnico";

            if (n.Contains("piso", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("torre", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("nivel", StringComparison.OrdinalIgnoreCase))
                return "Nivel";

            return "Sector";
        }
    }

    /// <summary>
    /// The colours follow TipoDisplay, which is why the Nombre setter raises all three badge
    /// properties.
    /// </summary>
    public string TipoBadgeBg => TipoDisplay switch
    {
        "Subterráneo" => "#F1F5F9",
        "Cubierta" => "#FAF5FF",
        "Técnico" => "#FFFBEB",
        "Nivel" => "#EFF6FF",
        _ => "#F8FAFC"
    };

    public string TipoBadgeBorder => TipoDisplay switch
    {
        "Subterráneo" => "#CBD5E1",
        "Cubierta" => "#E9D5FF",
        "Técnico" => "#FDE68A",
        "Nivel" => "#BFDBFE",
        _ => "#E2E8F0"
    };

    public string TipoBadgeFg => TipoDisplay switch
    {
        "Subterráneo" => "#475569",
        "Cubierta" => "#7E22CE",
        "Técnico" => "#B45309",
        "Nivel" => "#1D4ED8",
        _ => "#64748B"
    };

    private void Raise(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
