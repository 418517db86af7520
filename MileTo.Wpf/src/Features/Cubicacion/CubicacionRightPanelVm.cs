/*
 * Drives the side panel for the selected cubicación row. LoadRow copies the row's zone, rounding,
 * waste and tool overrides, comment and matching catalog material into backing fields, and
 * ClearAll resets them when nothing is selected. Edits made through the public setters are written
 * back to the row or its Source and then reported to the parent view model through OnRowEdited.
 * Per-zone quantity expressions live in a fixed pool of ZoneDistributionItem slots that is reused
 * across rows; ZoneDistribution exposes a filtered subset, and an edit to a slot's Expression
 * flows back through UpdateZoneExpression to the parent. The row comment is kept in the session's
 * cell comment list, keyed by row id and the column key "row".
 */
using System.Collections.ObjectModel;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class CubicacionRightPanelVm : ViewModelBase
{
    /// <summary>
    /// Null means no row is selected. While it is null, the setters keep edited values only in this
    /// panel and write nothing back.
    /// </summary>
    private CubicacionRowVm? currentRow;
    private MaterialRow? linkedMaterial;
    public string[] QtyExpressions { get; private set; } = Array.Empty<string>();
    public string[] QtyHeaders { get; private set; } = Array.Empty<string>();

    public ObservableCollection<ZoneDistributionItem> ZoneDistribution { get; } = new();

    private decimal redondeoMultiplo;

    private readonly BudgetProjectSession session;
    private readonly CubicacionViewModel parent;

    private bool hasZonasConfiguradas;
    private string comentario = "";
    private string zona = "General";
    private string redondeoModo = "Ninguno";
    /// <summary>
    /// A value of -1 means no per-row override. The display properties treat any negative value as
    /// inherited from the project.
    /// </summary>
    private decimal mermaPctOverride = -1m;
    private decimal herramientasPctOverride = -1m;
    private string activeTab = "Detalle";
    private List<string> alertas = new();

    /// <summary>
    /// Holds MaximumSectorCount slots built once in the constructor. Every load updates these same
    /// objects instead of replacing them, and ZoneDistribution only chooses which of them to show.
    /// </summary>
    private readonly List<ZoneDistributionItem> allZonesMaster = new();

    public CubicacionRightPanelVm(BudgetProjectSession session, CubicacionViewModel parent)
    {
        this.session = session;
        this.parent = parent;
        Mediciones = new CubicacionMedicionesVm(session, parent);
        // Slots carry a 1-based Index; ZoneDistributionItem subtracts 1 before reporting an edit
        // back, so the parent receives a zero-based sector index.
        for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
            allZonesMaster.Add(new ZoneDistributionItem(this, i + 1, string.Empty, string.Empty));
    }

    public CubicacionMedicionesVm Mediciones { get; }

    public CubicacionRowVm? CurrentRow => currentRow;
    public bool HasCurrentRow => currentRow != null;

    /// <summary>
    /// The title falls back to a "new row" text only when both code and description are blank. A
    /// row with code "M1" and an empty description still shows "M1 · ".
    /// </summary>
    public string CurrentRowTitle =>
        currentRow is null
            ? "Sin recurso seleccionado"
            : !string.IsNullOrWhiteSpace(currentRow.Codigo) || !string.IsNullOrWhiteSpace(currentRow.Descripcion)
                ? $"{currentRow.Codigo} · {currentRow.Descripcion}"
                : "Fila nueva — sin código ni descripción";

    public string CurrentRowSubtitle =>
        currentRow is null
            ? "Seleccione una fila para ver el contexto, las mediciones y los controles."
            : $"{currentRow.Unidad} · Cant. {currentRow.CantidadDisplay} · Área {currentRow.Area}";

    /// <summary>
    /// Alerts take priority over the formula state, so a formula row with one alert shows "Revisar
    /// · 1 alertas".
    /// </summary>
    public string CurrentRowStatus =>
        currentRow is null ? "Contexto"
        : HasAlertas ? $"Revisar · {Alertas.Count} alertas"
        : currentRow.HasFormula ? "Con fórmula"
        : "Correcto";

    public string CurrentRowTotals =>
        currentRow is null
            ? "—"
            : $"Mat $ {currentRow.MatClpDisplay} · MO $ {currentRow.MoClpDisplay} · $ UNIT {currentRow.PrecioUnitClpDisplay} · Subtotal $ {currentRow.SubtotalClpDisplay}";

    public string ActiveTab
    {
        get => activeTab;
        set => SetProperty(ref activeTab, value);
    }

    public string Comentario
    {
        get => comentario;
        set
        {
            // SetProperty returns true only on a real change. The comment is saved into the
            // session before the parent is told the row was edited.
            if (SetProperty(ref comentario, value) && currentRow != null)
            {
                SaveComment(currentRow.Source, value);
                PersistCurrentRowEdit();
            }
        }
    }

    public string Zona
    {
        get => zona;
        set
        {
            if (SetProperty(ref zona, value) && currentRow != null)
            {
                // Area feeds CurrentRowSubtitle, so the subtitle is raised by hand here.
                currentRow.Area = value;
                OnPropertyChanged(nameof(CurrentRowSubtitle));
                PersistCurrentRowEdit();
            }
        }
    }

    public string RedondeoModo
    {
        get => redondeoModo;
        set
        {
            if (SetProperty(ref redondeoModo, value) && currentRow != null)
            {
                currentRow.Source.RedondeoModo = value;
                PersistCurrentRowEdit();
            }
        }
    }

    public decimal RedondeoMultiplo
    {
        get => redondeoMultiplo;
        set
        {
            if (SetProperty(ref redondeoMultiplo, value) && currentRow != null)
            {
                currentRow.Source.RedondeoMultiplo = value;
                PersistCurrentRowEdit();
            }
        }
    }

    public decimal MermaPctOverride
    {
        get => mermaPctOverride;
        set
        {
            if (SetProperty(ref mermaPctOverride, value) && currentRow != null)
            {
                currentRow.Source.MermaPctOverride = value;
                PersistCurrentRowEdit();
            }
        }
    }

    public decimal HerramientasPctOverride
    {
        get => herramientasPctOverride;
        set
        {
            if (SetProperty(ref herramientasPctOverride, value) && currentRow != null)
            {
                currentRow.Source.HerramientasPctOverride = value;
                PersistCurrentRowEdit();
            }
        }
    }

    /// <summary>
    /// Every write-back setter ends here, so the parent decides how an edit is recalculated and
    /// stored.
    /// </summary>
    private void PersistCurrentRowEdit()
    {
        if (currentRow is not null)
            parent.OnRowEdited(currentRow);
    }

    /// <summary>
    /// Zero counts as an override and shows as 0 with two decimals. For example, 5 gives "5.00%"
    /// with the separator of the current culture, and -1 gives "(hereda proyecto)".
    /// </summary>
    public string MermaPctOverrideDisplay =>
        mermaPctOverride >= 0 ? $"{mermaPctOverride:N2}%" : "(hereda proyecto)";

    public string HerramientasPctOverrideDisplay =>
        herramientasPctOverride >= 0 ? $"{herramientasPctOverride:N2}%" : "(hereda proyecto)";

    public string ProveedorNombre => linkedMaterial?.Proveedor ?? "—";
    public string FechaPrecio => linkedMaterial is not null
        ? linkedMaterial.FechaPrecio.ToString("dd/MM/yyyy")
        : "—";
    public string FuentePrecio => !string.IsNullOrWhiteSpace(linkedMaterial?.OrigenPrecio)
        ? linkedMaterial.OrigenPrecio
        : "—";
    /// <summary>
    /// Whether a price counts as expired is decided by the project's IsPrecioVencido rule, not by
    /// this panel.
    /// </summary>
    public bool PrecioVencido => linkedMaterial is not null &&
        session.ProjectInfo.IsPrecioVencido(linkedMaterial.FechaPrecio);

    public List<string> Alertas
    {
        get => alertas;
        // BuildAlertas and ClearAll assign the field directly; LoadRow and ClearAll raise Alertas
        // and HasAlertas themselves afterwards.
        private set => SetProperty(ref alertas, value);
    }
    public bool HasAlertas => alertas.Count > 0;

    public bool HasZonasConfiguradas
    {
        get => hasZonasConfiguradas;
        private set => SetProperty(ref hasZonasConfiguradas, value);
    }

    public void LoadRow(CubicacionRowVm row)
    {
        currentRow = row;
        // currentRow was already assigned, so a null row leaves the panel cleared through
        // ClearAll.
        if (row == null)
        {
            ClearAll();
            return;
        }


        // Backing fields are set through SetIfChanged instead of the public setters. Loading a row
        // therefore never writes its own values back or calls OnRowEdited.
        SetIfChanged(ref zona, row.Area, nameof(Zona));
        SetIfChanged(ref redondeoModo, row.Source.RedondeoModo ?? "Ninguno", nameof(RedondeoModo));
        SetIfChanged(ref redondeoMultiplo, row.Source.RedondeoMultiplo, nameof(RedondeoMultiplo));
        SetIfChanged(ref mermaPctOverride, row.Source.MermaPctOverride,
            nameof(MermaPctOverride), nameof(MermaPctOverrideDisplay));
        SetIfChanged(ref herramientasPctOverride, row.Source.HerramientasPctOverride,
            nameof(HerramientasPctOverride), nameof(HerramientasPctOverrideDisplay));
        QtyExpressions = row.Source.QtyExpressions ?? Array.Empty<string>();
        QtyHeaders = GetHeaders(row.ItemId);

        // Only active zones with a non-blank name count, ordered by Orden and trimmed. Their
        // positions map onto the sector slots.
        var sectors = session.ZonasProyecto
            .Where(z => z.Activa && !string.IsNullOrWhiteSpace(z.Nombre))
            .OrderBy(z => z.Orden)
            .Select(z => z.Nombre.Trim())
            .ToList();

        for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
        {
            var expr = i < QtyExpressions.Length ? QtyExpressions[i] : "";
            string displayName;
            // A custom header wins unless it starts with "Zona ". Otherwise the slot takes the
            // project zone at the same position, or stays blank. Example: headers ["Zona
            // 1","Losa"] with zones ["Norte","Sur","Este"] give "Norte", "Losa", "Este".
            if (i < QtyHeaders.Length && !string.IsNullOrWhiteSpace(QtyHeaders[i]) && !QtyHeaders[i].StartsWith("Zona ", StringComparison.OrdinalIgnoreCase))
            {
                displayName = QtyHeaders[i].Trim();
            }
            else if (i < sectors.Count)
            {
                displayName = sectors[i];
            }
            else
            {
                displayName = "";
            }
            
            // Update changes the slot without going through the Expression setter, so no edit is
            // sent to the parent.
            allZonesMaster[i].Update(displayName, expr);
        }

        HasZonasConfiguradas = sectors.Count > 0;
        ZoneDistribution.Clear();
        // With zones configured, a slot is shown if a zone exists at that position or the slot has
        // an expression. Two zones plus an expression in slot 6 show slots 1, 2 and 6.
        if (sectors.Count > 0)
        {
            for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
            {
                var hasHeader = i < sectors.Count;
                var hasExpr = i < QtyExpressions.Length && !string.IsNullOrWhiteSpace(QtyExpressions[i]);
                if (hasHeader || hasExpr)
                    ZoneDistribution.Add(allZonesMaster[i]);
            }
        }
        else
        {
            for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
            {
                // Without zones, the first 15 slots are shown by default, plus any later slot that
                // already holds an expression.
                var hasDefault = i < 15;
                var hasExpr = i < QtyExpressions.Length && !string.IsNullOrWhiteSpace(QtyExpressions[i]);
                if (hasDefault || hasExpr)
                    ZoneDistribution.Add(allZonesMaster[i]);
            }
        }

        // The material must be resolved before BuildAlertas runs, because several alerts depend on
        // linkedMaterial.
        SetIfChanged(ref comentario, LoadComment(row.Source), nameof(Comentario));
        SetIfChanged(ref linkedMaterial, FindMaterial(row.Codigo),
            nameof(ProveedorNombre), nameof(FechaPrecio),
            nameof(FuentePrecio), nameof(PrecioVencido));
        BuildAlertas(row);
        Mediciones.LoadForRow(row);

        // Fire all derived property notifications
        OnPropertyChanged(nameof(CurrentRow));
        OnPropertyChanged(nameof(HasCurrentRow));
        OnPropertyChanged(nameof(CurrentRowTitle));
        OnPropertyChanged(nameof(CurrentRowSubtitle));
        OnPropertyChanged(nameof(CurrentRowStatus));
        OnPropertyChanged(nameof(CurrentRowTotals));
        OnPropertyChanged(nameof(Alertas));
        OnPropertyChanged(nameof(HasAlertas));
        OnPropertyChanged(nameof(QtyExpressions));
        OnPropertyChanged(nameof(QtyHeaders));
    }

    /// <summary>
    /// Returns the panel to its no-selection defaults: the "General" zone, no rounding, inherited
    /// percentages, 15 empty zone slots and no alerts.
    /// </summary>
    private void ClearAll()
    {
        currentRow = null;
        SetIfChanged(ref zona, "General", nameof(Zona));
        SetIfChanged(ref redondeoModo, "Ninguno", nameof(RedondeoModo));
        SetIfChanged(ref redondeoMultiplo, 0m, nameof(RedondeoMultiplo));
        SetIfChanged(ref mermaPctOverride, -1m,
            nameof(MermaPctOverride), nameof(MermaPctOverrideDisplay));
        SetIfChanged(ref herramientasPctOverride, -1m,
            nameof(HerramientasPctOverride), nameof(HerramientasPctOverrideDisplay));
        SetIfChanged(ref comentario, "", nameof(Comentario));
        SetIfChanged(ref linkedMaterial, null,
            nameof(ProveedorNombre), nameof(FechaPrecio),
            nameof(FuentePrecio), nameof(PrecioVencido));
        QtyExpressions = Array.Empty<string>();
        QtyHeaders = Array.Empty<string>();
        
        for (var i = 0; i < CubicacionViewModel.MaximumSectorCount; i++)
            allZonesMaster[i].Update("", string.Empty);

        HasZonasConfiguradas = false;
        ZoneDistribution.Clear();
        for (var i = 0; i < 15; i++)
            ZoneDistribution.Add(allZonesMaster[i]);

        alertas = new();
        Mediciones.LoadForRow(null);

        OnPropertyChanged(nameof(CurrentRow));
        OnPropertyChanged(nameof(HasCurrentRow));
        OnPropertyChanged(nameof(CurrentRowTitle));
        OnPropertyChanged(nameof(CurrentRowSubtitle));
        OnPropertyChanged(nameof(CurrentRowStatus));
        OnPropertyChanged(nameof(CurrentRowTotals));
        OnPropertyChanged(nameof(Alertas));
        OnPropertyChanged(nameof(HasAlertas));
        OnPropertyChanged(nameof(QtyExpressions));
        OnPropertyChanged(nameof(QtyHeaders));
    }

    /// <summary>
    /// Compares with the default equality comparer for T and raises every listed name on a change.
    /// This lets one field refresh the display properties that depend on it.
    /// </summary>
    private void SetIfChanged<T>(ref T field, T value, params string[] propertyNames)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        foreach (var name in propertyNames)
            OnPropertyChanged(name);
    }

    /// <summary>
    /// The index is zero-based. Expression edits made while no row is loaded are dropped here.
    /// </summary>
    internal void UpdateZoneExpression(int index, string value)
    {
        if (currentRow is null) return;
        parent.SetSectorExpressionDirect(currentRow, index, value);
    }


    /// <summary>
    /// Returns an empty array when the item id is blank, has no entry, or maps to null.
    /// </summary>
    private string[] GetHeaders(string itemId)
    {
        if (!string.IsNullOrWhiteSpace(itemId) &&
            session.QtyHeadersByItem.TryGetValue(itemId, out var h))
            return h ?? Array.Empty<string>();
        return Array.Empty<string>();
    }

    /// <summary>
    /// Takes the first entry whose row id and column key "row" match, ignoring case. Returns an
    /// empty string when no entry matches.
    /// </summary>
    private string LoadComment(CubicacionRow row) =>
        session.CubicacionCellComments
            .FirstOrDefault(c => string.Equals(c.CubicacionRowId, row.Id, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(c.ColumnKey, "row", StringComparison.OrdinalIgnoreCase))
            ?.Comment ?? "";

    private void SaveComment(CubicacionRow row, string text)
    {
        var existing = session.CubicacionCellComments
            .FirstOrDefault(c => string.Equals(c.CubicacionRowId, row.Id, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(c.ColumnKey, "row", StringComparison.OrdinalIgnoreCase));

        // Saving blank or whitespace text removes the stored entry instead of keeping an empty
        // comment.
        if (string.IsNullOrWhiteSpace(text))
        {
            if (existing != null) session.CubicacionCellComments.Remove(existing);
            return;
        }

        var now = AppClock.Now;
        if (existing != null)
        {
            existing.Comment = text;
            existing.UpdatedAt = now;
        }
        else
        {
            // The id is a Guid in "N" format, 32 hex digits without hyphens. VisualRow records the
            // row's position among the rows of the same item.
            session.CubicacionCellComments.Add(new CubicacionCellCommentRow
            {
                Id = Guid.NewGuid().ToString("N"),
                ItemId = row.ItemId,
                VisualRow = GetVisualIndex(row),
                CubicacionRowId = row.Id,
                ColumnKey = "row",
                Comment = text,
                Author = session.ProjectInfo.UsuarioNombre ?? "",
                CreatedAt = now,
                UpdatedAt = now
            });
        }
    }

    private int GetVisualIndex(CubicacionRow row)
    {
        // The position is counted among session rows with the same item id, ignoring case. For
        // example, rows for one item at session positions 0, 3 and 7 give the last one index 2.
        // IndexOf returns -1 if the row is not in the list.
        return session.Cubicacion.Where(r => string.Equals(r.ItemId, row.ItemId, StringComparison.OrdinalIgnoreCase)).ToList().IndexOf(row);
    }

    /// <summary>
    /// Returns null for a blank code, otherwise the first catalog material whose code matches
    /// ignoring case.
    /// </summary>
    private MaterialRow? FindMaterial(string codigo) =>
        string.IsNullOrWhiteSpace(codigo) ? null :
        session.Materiales.FirstOrDefault(m =>
            string.Equals(m.Codigo, codigo, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rebuilds the list from scratch each time. A row with an unknown code, zero quantity without
    /// a formula, and all four prices at zero gets three alerts.
    /// </summary>
    private void BuildAlertas(CubicacionRowVm row)
    {
        var list = new List<string>();

        if (string.IsNullOrWhiteSpace(row.Codigo))
            list.Add("Sin código de material asignado.");

        // Formula rows are not flagged for a zero quantity.
        if (row.Cantidad == 0 && !row.HasFormula)
            list.Add("Cantidad es cero.");

        // The price alert fires only when all four components, in both currencies, are zero.
        if (row.MatClp == 0 && row.MoClp == 0 && row.MatUf == 0 && row.MoUf == 0)
            list.Add("Precio unitario es cero.");

        if (linkedMaterial is null && !string.IsNullOrWhiteSpace(row.Codigo))
            list.Add("Código no encontrado en el catálogo de materiales.");

        if (linkedMaterial is not null &&
            session.ProjectInfo.IsPrecioVencido(linkedMaterial.FechaPrecio))
            list.Add($"Precio con más de {session.ProjectInfo.EffectivePriceExpiryCriticalDays} días de antigüedad ({linkedMaterial.FechaPrecio:dd/MM/yyyy}).");

        alertas = list;
    }
}

/// <summary>
/// One sector slot of the distribution list, holding a zone name and a quantity expression. Its
/// owner is used to push expression edits back to the row.
/// </summary>
public sealed class ZoneDistributionItem : ViewModelBase
{
    private readonly CubicacionRightPanelVm owner;
    private string zoneName = "";
    private string expression = "";

    public ZoneDistributionItem(CubicacionRightPanelVm owner, int index, string zoneName, string expression)
    {
        this.owner = owner;
        Index = index;
        this.zoneName = zoneName;
        this.expression = expression;
    }

    public int Index { get; }
    public string ZoneName
    {
        get => zoneName;
        // The setter is private, so outside code renames a slot only through Update.
        private set { if (SetProperty(ref zoneName, value)) OnPropertyChanged(nameof(ZoneDisplayName)); }
    }
    /// <summary>
    /// An unnamed slot shows as "Zona" followed by its 1-based Index.
    /// </summary>
    public string ZoneDisplayName => !string.IsNullOrWhiteSpace(zoneName) ? zoneName : $"Zona {Index}";
    public string Expression
    {
        get => expression;
        set
        {
            // Only an edit through this setter is forwarded to the owner. Loads go through Update,
            // so they are not sent back.
            if (SetProperty(ref expression, value))
                owner.UpdateZoneExpression(Index - 1, value);
        }
    }

    /// <summary>
    /// Refreshes the name and expression and raises notifications for the changed values only,
    /// without calling back into the owner.
    /// </summary>
    public void Update(string newZoneName, string newExpression)
    {
        if (zoneName != newZoneName)
        {
            zoneName = newZoneName;
            OnPropertyChanged(nameof(ZoneName));
            OnPropertyChanged(nameof(ZoneDisplayName));
        }
        if (expression != newExpression)
        {
            expression = newExpression;
            OnPropertyChanged(nameof(Expression));
        }
    }
}
