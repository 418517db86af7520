/*
 * Wraps one ItemizadoRow of the itemized budget grid as a bindable row. Editable properties write
 * straight into the model and raise change notifications. Display-only values are pushed in from
 * outside through ApplyPresentation, SetChapterStats and ApplyCurrencyContext; these include
 * prices, status, completion, row number and chapter counts. The property setters that write the
 * model are gated by the optional canEdit callback. BeginBatchUpdate and EndBatchUpdate let a
 * caller change several fields and raise the item, text and quantity notifications once at the
 * end. Changes to the title flag, the cubicación exclusion and its reason are bracketed by
 * BeforeFieldChanging and FieldCommitted, and cell errors are computed against sibling rows from
 * the caller or PeersProvider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

public sealed class ItemizadoRowVm : ViewModelBase, IGridCellValidationSource
{
    private ItemizadoRow model;
    private int rowNumber;
    private PartidaCompletionState completionState;
    private decimal completionPct;
    private decimal unitPriceUf;
    private decimal totalUf;
    private bool isSelected;
    private bool isTitleRow;
    /// <summary>
    /// Item text captured by BeginItemEdit; CommitItemEdit puts it back when the edited code is
    /// rejected.
    /// </summary>
    private string? itemEditSnapshot;
    private readonly Func<bool>? canEdit;
    /// <summary>
    /// While true, the Item, Descripcion, Unidad, Observaciones and Cantidad setters still write
    /// the model but skip their notifications.
    /// </summary>
    private bool isBatchUpdating;
    /// <summary>
    /// Null until IsChapterLevelItem is assigned; from then on it overrides both the title rule and
    /// the item-code rule.
    /// </summary>
    private bool? isChapterLevelCustom;
    private bool isSearchMatch;
    private CurrencyPresentationContext? currencyContext;
    private CommercialCostingModel commercialModel;
    private bool usesCommercialOverride;
    private bool isCollapsed;
    private bool isHiddenByParentCollapse;
    /// <summary>
    /// Counts supplied by SetChapterStats; only title rows show text derived from them.
    /// </summary>
    private int chapterPartidasCount;
    private int chapterCompletedCount;

    /// <summary>Posterga notificaciones PropertyChanged hasta <see cref="EndBatchUpdate"/>.</summary>
    public void BeginBatchUpdate() => isBatchUpdating = true;

    /// <summary>Emite notificaciones acumuladas tras aplicar un lote de cambios en el modelo.</summary>
    public void EndBatchUpdate()
    {
        isBatchUpdating = false;
        // Observaciones is not in this list, so a batch that changes it needs
        // NotifyObservationChanged afterwards.
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(Descripcion));
        OnPropertyChanged(nameof(Unidad));
        OnPropertyChanged(nameof(Cantidad));
        OnPropertyChanged(nameof(CantidadText));
        OnPropertyChanged(nameof(WbsLevel));
        OnPropertyChanged(nameof(IndentMargin));
        OnPropertyChanged(nameof(IsChapterLevelItem));
        OnPropertyChanged(nameof(IsChapterStyle));
    }
    private string statusLabel = "";
    /// <summary>
    /// Expected values are "ok", "warn" and "bad"; any other value, including this default, is
    /// shown as pending.
    /// </summary>
    private string statusKind = "neutral";

    public ItemizadoRowVm(ItemizadoRow model, Func<bool>? canEdit = null)
    {
        this.model = model;
        this.canEdit = canEdit;
        isTitleRow = model?.EsTitulo ?? false;
    }

    /// <summary>
    /// With no callback supplied, the row is always editable.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    public void UpdateModel(ItemizadoRow newModel)
    {
        // Swaps the wrapped row in place so bindings keep this view model. The empty property name
        // tells WPF bindings that every property may have changed. Cell errors and the
        // chapter-level override are not recomputed here.
        model = newModel ?? throw new ArgumentNullException(nameof(newModel));
        isTitleRow = model.EsTitulo;
        OnPropertyChanged(string.Empty);
        NotifyObservationChanged();
    }

    public void ToggleTitleState()
    {
        var newValue = !EsTitulo;
        // When a title becomes a partida, a non-positive quantity falls back to CantidadOriginal,
        // or to 1 when that is not positive either. A blank unit becomes GL, so the quantity and
        // unit cells pass validation.
        if (!newValue)
        {
            if (Cantidad <= 0) Cantidad = model.CantidadOriginal > 0 ? model.CantidadOriginal : 1m;
            if (string.IsNullOrWhiteSpace(Unidad)) Unidad = "GL";
        }

        // EsTitulo goes after the partida adjustments because its setter runs validation, which
        // must see the quantity and unit already adjusted.
        EsTitulo = newValue;

        // Titles carry no quantity, so it is zeroed after EsTitulo flips, once BeforeFieldChanging
        // has seen the original value.
        if (newValue) Cantidad = 0;
    }

    /// <summary>
    /// Raised with this row and a display label rather than a property name, for example "Excl.
    /// cubic.". They fire around changes to EsTitulo, ExcluidoCubicacion and MotivoNoCubicar.
    /// </summary>
    public event Action<ItemizadoRowVm, string>? BeforeFieldChanging;
    public event Action<ItemizadoRowVm, string>? FieldCommitted;

    /// <summary>
    /// Source of sibling rows for item-code validation when ValidateEditableCells gets none. If it
    /// is null or returns null, validation runs against an empty list.
    /// </summary>
    public Func<IReadOnlyList<ItemizadoRow>?>? PeersProvider { get; set; }

    public ItemizadoRow Model => model;

    public string Id => model.Id ?? "";

    public int RowNumber
    {
        get => rowNumber;
        set => SetProperty(ref rowNumber, value);
    }

    public string Item
    {
        get => model.Item ?? "";
        set
        {
            if (!AllowEdit) return;
            var next = value ?? "";
            // A null input is stored as an empty string; the ordinal comparison stops redundant
            // writes and notifications.
            if (string.Equals(model.Item, next, StringComparison.Ordinal)) return;
            model.Item = next;
            if (isBatchUpdating) return;
            // The code drives level, indentation and chapter styling, so those dependants are
            // raised together.
            OnPropertyChanged(nameof(Item));
            OnPropertyChanged(nameof(WbsLevel));
            OnPropertyChanged(nameof(IndentMargin));
            OnPropertyChanged(nameof(IsChapterLevelItem));
            OnPropertyChanged(nameof(IsChapterStyle));
        }
    }

    public int WbsLevel
    {
        get
        {
            // A blank code puts titles at the root and partidas one level in.
            if (string.IsNullOrWhiteSpace(Item))
                return isTitleRow ? 0 : 1;

            // Trailing separators are dropped before counting, and commas count like dots. For
            // example, "2.3.1." becomes "2.3.1", which has two separators, giving level 2 and a
            // 32-unit left indent. The level is capped at 4.
            var trimmed = Item.Trim().TrimEnd('.', ',');
            var dots = 0;
            foreach (var ch in trimmed)
                if (ch == '.' || ch == ',')
                    dots++;
            return Math.Min(dots, 4);
        }
    }

    public System.Windows.Thickness IndentMargin =>
        new(Math.Max(0, WbsLevel * 16), 0, 0, 0);

    public string Descripcion
    {
        get => model.Descripcion ?? "";
        set
        {
            if (!AllowEdit) return;
            model.Descripcion = value;
            if (isBatchUpdating) return;
            OnPropertyChanged(nameof(Descripcion));
        }
    }

    public string Unidad
    {
        get => model.Unidad ?? "";
        set
        {
            if (!AllowEdit) return;
            model.Unidad = value;
            if (isBatchUpdating) return;
            OnPropertyChanged(nameof(Unidad));
        }
    }

    public string Observaciones
    {
        // When there is no observation, the exclusion reason is shown in its place.
        get => string.IsNullOrWhiteSpace(model.Observaciones)
            ? (model.MotivoNoCubicar ?? "")
            : model.Observaciones!;
        set
        {
            if (!AllowEdit) return;
            var next = value ?? "";
            // Returns early only when both fields already hold the value; otherwise both are
            // overwritten, so the observation and the exclusion reason end up identical.
            if (string.Equals(model.Observaciones, next, StringComparison.Ordinal)
                && string.Equals(model.MotivoNoCubicar, next, StringComparison.Ordinal))
                return;
            model.Observaciones = next;
            model.MotivoNoCubicar = next;
            if (isBatchUpdating) return;
            NotifyObservationChanged();
        }
    }

    public bool HasObservaciones => !string.IsNullOrWhiteSpace(Observaciones);

    /// <summary>
    /// Null rather than empty, so rows without notes show no tooltip.
    /// </summary>
    public string? ObservacionesToolTip =>
        HasObservaciones ? Observaciones : null;

    public void NotifyObservationChanged()
    {
        OnPropertyChanged(nameof(Observaciones));
        OnPropertyChanged(nameof(HasObservaciones));
        OnPropertyChanged(nameof(ObservacionesToolTip));
    }

    public decimal Cantidad
    {
        get => model.Cantidad;
        set
        {
            if (!AllowEdit) return;
            // Any value is stored, including zero or negative; ValidateEditableCells flags those
            // for partidas.
            model.Cantidad = value;
            if (isBatchUpdating) return;
            OnPropertyChanged(nameof(Cantidad));
            OnPropertyChanged(nameof(CantidadText));
        }
    }

    public string CantidadText
    {
        get
        {
            var q = model.Cantidad;
            var cur = CultureInfo.CurrentCulture;
            // Whole quantities show no decimals and fractional ones up to two. Under an English
            // culture, 1234 shows as "1,234" and 1234.567 as "1,234.57".
            return (q % 1) != 0 ? q.ToString("#,##0.##", cur) : q.ToString("N0", cur);
        }
        set
        {
            // Clearing the cell means zero. The extra notification makes the cell show the model
            // value again when Cantidad's setter was blocked or stayed silent during a batch.
            if (string.IsNullOrWhiteSpace(value))
            {
                Cantidad = 0;
                OnPropertyChanged(nameof(CantidadText));
                return;
            }

            var raw = value.Trim();
            var hasComma = raw.Contains(',');
            var hasDot = raw.Contains('.');

            if (hasComma && hasDot)
            {
                // IndexOf finds the first occurrence of each separator. If the first dot comes
                // before the first comma, dots are thousands and the comma is decimal, so
                // "1.234,5" gives 1234.5. Otherwise commas are dropped, so "1,234.5" also gives
                // 1234.5.
                var lastComma = raw.IndexOf(',');
                var lastDot = raw.IndexOf('.');
                raw = lastDot < lastComma
                    ? raw.Replace(".", "").Replace(',', '.')
                    : raw.Replace(",", "");
                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var both))
                    Cantidad = both;
            }
            else if (hasComma)
            {
                // A lone comma is always read as the decimal mark, so "12,5" gives 12.5 and
                // "1,234" gives 1.234.
                if (decimal.TryParse(raw.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture,
                        out var comma))
                    Cantidad = comma;
            }
            else if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var plain))
            {
                Cantidad = plain;
            }

            // Raised even when parsing failed, so the cell redisplays the stored quantity instead
            // of the rejected text.
            OnPropertyChanged(nameof(CantidadText));
        }
    }

    public bool EsTitulo
    {
        get => model.EsTitulo;
        set
        {
            if (!AllowEdit) return;
            if (model.EsTitulo == value) return;
            // Listeners see the row before the flag flips. IsTitleRow is then synced, editability
            // is refreshed and the cells are revalidated under the new rules before FieldCommitted
            // fires.
            BeforeFieldChanging?.Invoke(this, "EsTitulo");
            model.EsTitulo = value;
            IsTitleRow = value;
            OnPropertyChanged(nameof(EsTitulo));
            OnPropertyChanged(nameof(IsPartidaEditable));
            ValidateEditableCells();
            FieldCommitted?.Invoke(this, "EsTitulo");
        }
    }

    public bool IsChapterStyle => isTitleRow || IsChapterLevelItem;

    private static readonly Regex ChapterRegex =
        new Regex(@"^\d+(\.0)?$", RegexOptions.Compiled);

    public bool IsChapterLevelItem
    {
        get
        {
            if (isChapterLevelCustom.HasValue)
                return isChapterLevelCustom.Value;

            if (isTitleRow) return true;

            // Commas are read as dots, so "3", "3,0" and "*" count as chapter codes, while "3.1"
            // and "3.00" do not.
            var s = (Item ?? "").Trim().Replace(",", ".");
            return ChapterRegex.IsMatch(s) || s == "*";
        }
        set
        {
            // Only this setter writes the override. It always stores a non-null value, so this
            // instance never returns to the automatic rules.
            if (isChapterLevelCustom == value) return;
            isChapterLevelCustom = value;
            OnPropertyChanged(nameof(IsChapterLevelItem));
            OnPropertyChanged(nameof(IsChapterStyle));
        }
    }

    /// <summary>
    /// Display flag kept apart from model.EsTitulo. EsTitulo's setter and UpdateModel copy the
    /// model value, while ApplyPresentation takes it from the presentation; labels, styles and
    /// chapter texts read this flag.
    /// </summary>
    public bool IsTitleRow
    {
        get => isTitleRow;
        set
        {
            if (SetProperty(ref isTitleRow, value))
            {
                OnPropertyChanged(nameof(IsChapterStyle));
                OnPropertyChanged(nameof(IsChapterLevelItem));
            }
        }
    }

    /// <summary>
    /// Reads the model flag directly, not the display flag.
    /// </summary>
    public bool IsPartidaEditable => !model.EsTitulo;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public bool IsSearchMatch
    {
        get => isSearchMatch;
        set => SetProperty(ref isSearchMatch, value);
    }

    public PartidaCompletionState CompletionState
    {
        get => completionState;
        set => SetProperty(ref completionState, value);
    }

    public decimal CompletionPct
    {
        get => completionPct;
        set => SetProperty(ref completionPct, value);
    }

    public decimal UnitPriceUf
    {
        get => unitPriceUf;
        set
        {
            SetProperty(ref unitPriceUf, value);
            OnPropertyChanged(nameof(UnitPriceText));
        }
    }

    public decimal TotalUf
    {
        get => totalUf;
        set
        {
            SetProperty(ref totalUf, value);
            OnPropertyChanged(nameof(TotalText));
        }
    }

    /// <summary>
    /// A null context makes the price texts fall back to plain UF figures.
    /// </summary>
    public void ApplyCurrencyContext(CurrencyPresentationContext? ctx)
    {
        currencyContext = ctx;
        OnPropertyChanged(nameof(UnitPriceText));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(ChapterTotalDisplay));
    }

    /// <summary>
    /// Non-positive prices show a dash. Without a currency context, the UF value is shown with
    /// three decimals; otherwise formatting goes to ItemizadoCurrencyCoordinator.
    /// </summary>
    public string UnitPriceText => UnitPriceUf <= 0
        ? "—"
        : currencyContext is null
            ? UnitPriceUf.ToString("N3", CultureInfo.CurrentCulture)
            : ItemizadoCurrencyCoordinator.FormatUnitPricePair(UnitPriceUf, currencyContext);

    public string TotalText => TotalUf <= 0
        ? "—"
        : currencyContext is null
            ? TotalUf.ToString("N3", CultureInfo.CurrentCulture)
            : ItemizadoCurrencyCoordinator.FormatTotalPair(TotalUf, currencyContext);

    public CommercialCostingModel CommercialModel
    {
        get => commercialModel;
        set
        {
            if (SetProperty(ref commercialModel, value))
            {
                OnPropertyChanged(nameof(CommercialModelLabel));
                OnPropertyChanged(nameof(CommercialModelShortLabel));
                OnPropertyChanged(nameof(HasCustomCommercialModel));
            }
        }
    }

    /// <summary>
    /// Title rows get no label, and any model other than the three named ones is labelled APU.
    /// </summary>
    public string CommercialModelLabel => isTitleRow ? "" : CommercialModel switch
    {
        CommercialCostingModel.UnitPrice => "P.U. Fijo",
        CommercialCostingModel.LumpSum => "Suma Alzada",
        CommercialCostingModel.TimeAndMaterials => "T & M",
        _ => "APU"
    };

    public string CommercialModelShortLabel => isTitleRow ? "" : CommercialModel switch
    {
        CommercialCostingModel.UnitPrice => "P.U.",
        CommercialCostingModel.LumpSum => "S.A.",
        CommercialCostingModel.TimeAndMaterials => "T&M",
        _ => "APU"
    };

    /// <summary>La partida usa un modelo comercial distinto de APU.</summary>
    public bool HasCustomCommercialModel =>
        !isTitleRow && CommercialModel != CommercialCostingModel.Apu;

    /// <summary>Excepción unitaria frente al modelo comercial general.</summary>
    public bool UsesCommercialOverride
    {
        get => usesCommercialOverride;
        set
        {
            if (SetProperty(ref usesCommercialOverride, value))
                OnPropertyChanged(nameof(CommercialOriginLabel));
        }
    }

    /// <summary>
    /// Title rows get no label; otherwise the row reads "Excepción" when it overrides the
    /// project-wide model and "Proyecto" when it does not.
    /// </summary>
    public string CommercialOriginLabel => isTitleRow
        ? ""
        : usesCommercialOverride
            ? "Excepción"
            : "Proyecto";

    public bool IsCollapsed
    {
        get => isCollapsed;
        set
        {
            if (SetProperty(ref isCollapsed, value))
                OnPropertyChanged(nameof(CollapseIcon));
        }
    }

    public string CollapseIcon => isCollapsed ? "▶" : "▼";

    public bool IsHiddenByParentCollapse
    {
        get => isHiddenByParentCollapse;
        set => SetProperty(ref isHiddenByParentCollapse, value);
    }

    public string ChapterTotalDisplay
    {
        get
        {
            // Unlike TotalText, a non-positive total gives empty text, and the plain figure
            // carries a UF suffix.
            if (TotalUf <= 0) return "";
            if (currencyContext is null) return $"{TotalUf:N3} UF";
            return ItemizadoCurrencyCoordinator.FormatTotalPair(TotalUf, currencyContext);
        }
    }

    /// <summary>
    /// Counts are stored as given without range checks. The partida-level texts are re-raised too,
    /// because for titles they delegate to the chapter texts.
    /// </summary>
    public void SetChapterStats(int totalPartidas, int completedPartidas)
    {
        chapterPartidasCount = totalPartidas;
        chapterCompletedCount = completedPartidas;
        OnPropertyChanged(nameof(ChapterPartidasBadgeText));
        OnPropertyChanged(nameof(ChapterTrazabilidadText));
        OnPropertyChanged(nameof(ChapterTrazabilidadKind));
        OnPropertyChanged(nameof(TrazabilidadText));
        OnPropertyChanged(nameof(TrazabilidadKind));
    }

    public string ChapterPartidasBadgeText =>
        isTitleRow ? $"({chapterPartidasCount} {(chapterPartidasCount == 1 ? "partida" : "partidas")})" : "";

    public string ChapterTrazabilidadText
    {
        get
        {
            if (!isTitleRow) return "";
            if (chapterPartidasCount == 0) return "0 partidas";
            // With 5 partidas and 3 completed, the text is "2 Pendientes". A completed count at or
            // above the total reads "5/5 Listas", using the total on both sides.
            if (chapterCompletedCount >= chapterPartidasCount)
                return $"{chapterPartidasCount}/{chapterPartidasCount} Listas";
            var pending = chapterPartidasCount - chapterCompletedCount;
            return $"{pending} {(pending == 1 ? "Pendiente" : "Pendientes")}";
        }
    }

    public string ChapterTrazabilidadKind =>
        isTitleRow && chapterPartidasCount != 0 && chapterCompletedCount < chapterPartidasCount ? "warn" : "ok";

    public string TrazabilidadText => isTitleRow
        ? ChapterTrazabilidadText
        : (model.ExcluidoCubicacion ? "Excluida" : statusKind switch
        {
            "ok" => "Completa",
            "warn" => "Incompleta",
            "bad" => "Sin precio",
            _ => "Pendiente"
        });

    public string TrazabilidadKind => isTitleRow ? ChapterTrazabilidadKind : statusKind;

    /// <summary>Estado de cierre para cubicación.</summary>
    public string StatusLabel
    {
        get => statusLabel;
        set
        {
            if (SetProperty(ref statusLabel, value))
                OnPropertyChanged(nameof(StatusShortLabel));
        }
    }

    public string StatusKind
    {
        get => statusKind;
        set
        {
            if (SetProperty(ref statusKind, value))
            {
                OnPropertyChanged(nameof(StatusShortLabel));
                OnPropertyChanged(nameof(StatusDotBrushKey));
            }
        }
    }

    public string StatusShortLabel => isTitleRow ? "" : (model.ExcluidoCubicacion ? "Excluida" : StatusKind switch
    {
        "ok" => "Lista",
        "warn" => "Incompleta",
        "bad" => "Sin precio",
        _ => "Pendiente"
    });

    /// <summary>
    /// Returns resource key names. Titles use the muted key, and unknown kinds fall back to
    /// Brush.Line2.
    /// </summary>
    public string StatusDotBrushKey => isTitleRow ? "Brush.Muted" : statusKind switch
    {
        "ok" => "Brush.Success",
        "warn" => "Brush.Amber",
        "bad" => "Brush.Red",
        _ => "Brush.Line2"
    };

    public bool ExcluidoCubicacion
    {
        get => model.ExcluidoCubicacion;
        set
        {
            if (!AllowEdit) return;
            if (model.ExcluidoCubicacion == value) return;
            BeforeFieldChanging?.Invoke(this, "Excl. cubic.");
            model.ExcluidoCubicacion = value;
            OnPropertyChanged(nameof(ExcluidoCubicacion));
            OnPropertyChanged(nameof(MotivoNoCubicarHint));
            FieldCommitted?.Invoke(this, "Excl. cubic.");
        }
    }

    public string MotivoNoCubicar
    {
        // Unlike Observaciones, this setter writes only the reason and leaves the observation as
        // it is.
        get => model.MotivoNoCubicar ?? "";
        set
        {
            if (!AllowEdit) return;
            var next = value ?? "";
            if (string.Equals(model.MotivoNoCubicar, next, StringComparison.Ordinal))
                return;
            BeforeFieldChanging?.Invoke(this, "Motivo no cubicar");
            model.MotivoNoCubicar = next;
            OnPropertyChanged(nameof(MotivoNoCubicar));
            OnPropertyChanged(nameof(MotivoNoCubicarHint));
            FieldCommitted?.Invoke(this, "Motivo no cubicar");
        }
    }

    public string MotivoNoCubicarHint
    {
        get
        {
            // Three hints: not excluded, excluded without a reason, and excluded with the trimmed
            // reason appended.
            if (!model.ExcluidoCubicacion)
                return "Marque «No cubicar» (Ctrl+E) si la partida no se toma en el takeoff.";
            var motivo = (model.MotivoNoCubicar ?? "").Trim();
            return string.IsNullOrEmpty(motivo)
                ? "Marcada en Cubicación sin observación (escriba el motivo ahí)."
                : "Excluida de cubicación: " + motivo;
        }
    }

    public ItemizadoRowPresentation? FilterPresentation { get; private set; }

    public string? ItemCellError { get; private set; }
    public string? DescripcionCellError { get; private set; }
    public string? UnidadCellError { get; private set; }
    public string? CantidadCellError { get; private set; }

    /// <summary>
    /// Accepts both internal column keys and the accented display headers.
    /// </summary>
    public string? GetCellError(string columnKey) => columnKey switch
    {
        "Item" or "Ítem" => ItemCellError,
        "Descripcion" or "Descripción" => DescripcionCellError,
        "Unidad" or "Ud." => UnidadCellError,
        "Cantidad" => CantidadCellError,
        _ => null
    };

    public void BeginItemEdit() => itemEditSnapshot = model.Item ?? "";

    public bool CommitItemEdit(IReadOnlyList<ItemizadoRow> peers)
    {
        var visible = model.Item ?? "";
        // The Item setter has already written the edited code into the model, so the visible text
        // is what gets validated and applied.
        var result = ItemizadoGridValidation.TryApplyVisibleItemEdit(model, visible, peers);
        if (!result.Success)
        {
            var current = model.Item ?? "";
            // On rejection, the code captured by BeginItemEdit is restored, or the current text if
            // no edit was begun. The WBS code is then rederived from that text so the two fields
            // agree.
            model.Item = itemEditSnapshot ?? current;
            model.WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(model.Item);
            ItemCellError = result.ErrorMessage;
            OnPropertyChanged(nameof(Item));
            NotifyCellErrors();
            return false;
        }

        ItemCellError = null;
        OnPropertyChanged(nameof(Item));
        NotifyCellErrors();
        return true;
    }

    public void ValidateEditableCells(IReadOnlyList<ItemizadoRow>? peers = null)
    {
        // Peers come from the argument, then PeersProvider, then an empty list.
        peers ??= PeersProvider?.Invoke() ?? Array.Empty<ItemizadoRow>();

        // Titles are checked only on their code; their other cell errors are cleared.
        if (model.EsTitulo)
        {
            ItemCellError = ItemizadoGridValidation.ValidateItemCode(model, Item, peers);
            DescripcionCellError = null;
            UnidadCellError = null;
            CantidadCellError = null;
        }
        else
        {
            ItemCellError = ItemizadoGridValidation.ValidateItemCode(model, Item, peers);
            // Partidas also need a description, a unit and a quantity above zero.
            DescripcionCellError = string.IsNullOrWhiteSpace(Descripcion) ? "La descripción es obligatoria." : null;
            UnidadCellError = string.IsNullOrWhiteSpace(Unidad) ? "Indique la unidad." : null;
            CantidadCellError = Cantidad <= 0 ? "La cantidad debe ser mayor que cero." : null;
        }

        NotifyCellErrors();
    }

    private void NotifyCellErrors()
    {
        OnPropertyChanged(nameof(ItemCellError));
        OnPropertyChanged(nameof(DescripcionCellError));
        OnPropertyChanged(nameof(UnidadCellError));
        OnPropertyChanged(nameof(CantidadCellError));
    }

    public void ApplyPresentation(ItemizadoRowPresentation presentation)
    {
        // SourceIndex is zero-based, so the first source row shows as 1.
        RowNumber = presentation.SourceIndex + 1;
        CompletionState = presentation.CompletionState;
        CompletionPct = presentation.CompletionPct;
        UnitPriceUf = presentation.UnitPriceUf;
        TotalUf = presentation.TotalUf;
        StatusLabel = presentation.StatusLabel;
        StatusKind = presentation.StatusKind;
        IsTitleRow = presentation.EsTitulo;
        FilterPresentation = presentation;
        // Model-backed and derived properties have no stored copy here to compare against, so they
        // are re-raised unconditionally to refresh bindings.
        OnPropertyChanged(nameof(ExcluidoCubicacion));
        OnPropertyChanged(nameof(MotivoNoCubicar));
        OnPropertyChanged(nameof(MotivoNoCubicarHint));
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(WbsLevel));
        OnPropertyChanged(nameof(IndentMargin));
        OnPropertyChanged(nameof(Descripcion));
        OnPropertyChanged(nameof(Unidad));
        OnPropertyChanged(nameof(CantidadText));
        OnPropertyChanged(nameof(IsPartidaEditable));
        OnPropertyChanged(nameof(EsTitulo));
        OnPropertyChanged(nameof(CommercialModelLabel));
        OnPropertyChanged(nameof(CommercialModelShortLabel));
        OnPropertyChanged(nameof(HasCustomCommercialModel));
        OnPropertyChanged(nameof(ChapterTotalDisplay));
        OnPropertyChanged(nameof(StatusShortLabel));
        OnPropertyChanged(nameof(StatusDotBrushKey));
        OnPropertyChanged(nameof(CollapseIcon));
        OnPropertyChanged(nameof(TrazabilidadText));
        OnPropertyChanged(nameof(TrazabilidadKind));
        OnPropertyChanged(nameof(ChapterPartidasBadgeText));
        OnPropertyChanged(nameof(ChapterTrazabilidadText));
        OnPropertyChanged(nameof(Observaciones));
        OnPropertyChanged(nameof(HasObservaciones));
        OnPropertyChanged(nameof(ObservacionesToolTip));
    }
}
