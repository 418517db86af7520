/*
 * Wraps one imported row for editing in the preview grid, in one of two modes. When it is built
 * from a preview row, edits are written through to that row and validation is delegated to it;
 * this object only raises change notifications for the derived status properties. When it is built
 * from a bare ItemizadoRow, it keeps its own rejection flag and reason and recomputes them on each
 * edit using local rules. ToRow produces the final ItemizadoRow in either mode and prefers the
 * preview's own mapping.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Row view-model para la vista previa de importación de itemizado.
/// Permite edición directa en el DataGrid y validación en tiempo real.
/// </summary>
public sealed partial class ItemizadoImportRowVm : ObservableObject
{
    /// <summary>
    /// A non-null value selects the delegating mode in every method below.
    /// </summary>
    private readonly ItemizadoImportPreviewRow? preview;
    private readonly ItemizadoRow? legacySource;

    /// <summary>Constructor legacy sin validación canónica del servicio.</summary>
    public ItemizadoImportRowVm(ItemizadoRow source)
    {
        // legacySource is set before the assignments below, so each changed value runs Revalidate
        // through the On...Changed hooks. EsTitulo is set last, so the closing Revalidate is the
        // one that settles the status.
        legacySource = source;
        Item = source.Item ?? "";
        Descripcion = source.Descripcion ?? "";
        Unidad = source.Unidad ?? "";
        // Imported rows carry the budget quantity in CantidadOriginal; Cantidad is the measured one.
        Cantidad = source.CantidadOriginal;
        EsTitulo = source.EsTitulo;
        Revalidate();
    }

    public ItemizadoImportRowVm(ItemizadoImportPreviewRow previewRow)
    {
        // Because preview is set first, each assignment below that differs from the default passes
        // through the On...Changed hooks and writes the same value back into the preview. No
        // Revalidate runs here, so the preview's existing validation is shown as it is.
        preview = previewRow ?? throw new ArgumentNullException(nameof(previewRow));
        legacySource = previewRow.Source;
        Item = previewRow.Item;
        Descripcion = previewRow.Descripcion;
        Unidad = previewRow.Unidad;
        Cantidad = previewRow.Cantidad;
        EsTitulo = previewRow.EsTitulo;
    }

    /// <summary>
    /// In delegating mode legacySource also holds previewRow.Source, so both branches give the
    /// preview's source.
    /// </summary>
    public ItemizadoRow Source => legacySource ?? preview!.Source;
    public bool EsTitulo { get; }

    [ObservableProperty] private string item = "";
    [ObservableProperty] private string descripcion = "";
    [ObservableProperty] private string unidad = "";
    [ObservableProperty] private decimal cantidad;

    private bool duplicateWbs;
    private bool _legacyIsRejected;
    private string _legacyRejectionReason = "";

    public bool IsRejected => preview?.IsRejected ?? _legacyIsRejected;
    public string RejectionReason => preview?.RejectionReason ?? _legacyRejectionReason;
    /// <summary>
    /// Title rows show no status. Otherwise a rejected row shows ✗, an accepted row with a
    /// non-empty reason is a warning (⚠), and any other row is ✓. StatusColor follows the same
    /// order.
    /// </summary>
    public string StatusIcon => EsTitulo ? "" : IsRejected ? "✗" : RejectionReason != "" ? "⚠" : "✓";
    public string StatusColor => EsTitulo ? "Gray" : IsRejected ? "#C24141" : RejectionReason != "" ? "#B45309" : "#15803D";

    /// <summary>
    /// In delegating mode the preview stores the flag. In local mode the flag is stored here and
    /// the row is revalidated, and SyncFromPreview then does nothing.
    /// </summary>
    public void SetDuplicateWbs(bool value)
    {
        if (preview != null)
            preview.SetDuplicateWbs(value);
        else
        {
            duplicateWbs = value;
            Revalidate();
        }

        SyncFromPreview();
    }

    internal ItemizadoImportPreviewRow? Preview => preview;

    public void NotifyValidationChanged() => SyncFromPreview();

    /// <summary>
    /// Only the derived properties are announced, because the preview computes their values.
    /// </summary>
    private void SyncFromPreview()
    {
        if (preview == null)
            return;

        OnPropertyChanged(nameof(IsRejected));
        OnPropertyChanged(nameof(RejectionReason));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
    }

    public void Revalidate()
    {
        if (preview != null)
        {
            preview.Revalidate();
            SyncFromPreview();
            return;
        }

        // The checks run in order and the first match wins. A duplicated non-empty code is
        // reported before an empty description, and a row with an empty code and quantity -5 gets
        // only the "Sin código" warning and is not rejected.
        if (EsTitulo)
        {
            _legacyIsRejected = false;
            _legacyRejectionReason = "";
        }
        else if (duplicateWbs && !string.IsNullOrWhiteSpace(Item))
        {
            _legacyIsRejected = true;
            _legacyRejectionReason = "Código WBS duplicado";
        }
        else if (string.IsNullOrWhiteSpace(Descripcion))
        {
            _legacyIsRejected = true;
            _legacyRejectionReason = "Descripción requerida";
        }
        else if (string.IsNullOrWhiteSpace(Item))
        {
            _legacyIsRejected = false;
            _legacyRejectionReason = "Sin código — se importará igual";
        }
        else if (Cantidad < 0)
        {
            _legacyIsRejected = true;
            _legacyRejectionReason = "Cantidad no puede ser < 0";
        }
        else
        {
            _legacyIsRejected = false;
            _legacyRejectionReason = "";
        }

        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(IsRejected));
        OnPropertyChanged(nameof(RejectionReason));
    }

    /// <summary>
    /// All four hooks follow one pattern: in delegating mode they push the value into the preview
    /// and announce status again without calling Revalidate; in local mode they revalidate.
    /// </summary>
    partial void OnItemChanged(string value)
    {
        if (preview != null)
        {
            preview.Item = value;
            SyncFromPreview();
        }
        else
            Revalidate();
    }

    partial void OnDescripcionChanged(string value)
    {
        if (preview != null)
        {
            preview.Descripcion = value;
            SyncFromPreview();
        }
        else
            Revalidate();
    }

    partial void OnUnidadChanged(string value)
    {
        if (preview != null)
        {
            preview.Unidad = value;
            SyncFromPreview();
        }
        else
            Revalidate();
    }

    partial void OnCantidadChanged(decimal value)
    {
        if (preview != null)
        {
            preview.Cantidad = value;
            SyncFromPreview();
        }
        else
            Revalidate();
    }

    public void FixEmptyCode()
    {
        if (preview != null)
            preview.FixEmptyCode();
        else if (string.IsNullOrWhiteSpace(Item))
            Item = "(sin código)";
        // Revalidate runs in both modes so the status follows the fix.
        Revalidate();
    }

    public void FixQuantity()
    {
        if (preview != null)
            preview.FixQuantity();
        else if (Cantidad < 0)
            Cantidad = 0;
        Revalidate();
    }

    public ItemizadoRow ToRow()
    {
        // If the preview gives a null result, the method falls through to the local mapping.
        var mapped = preview?.ToRow();
        if (mapped != null)
            return mapped;

        // The quantities mirror the legacy constructor: the edited Cantidad goes back to
        // CantidadOriginal, while Cantidad keeps the source's value. An empty PartidaId gets a new
        // Guid, and WBSCode is derived from the edited Item.
        var row = new ItemizadoRow
        {
            PartidaId = Source.PartidaId == Guid.Empty ? Guid.NewGuid() : Source.PartidaId,
            Id = Source.Id,
            Item = Item,
            WBSCode = ItemizadoHierarchyRules.NormalizeIdFromItem(Item),
            Descripcion = Descripcion,
            Unidad = Unidad,
            Cantidad = Source.Cantidad,
            CantidadOriginal = Cantidad,
            EsTitulo = EsTitulo,
            ParentId = Source.ParentId,
            NivelJerarquico = Source.NivelJerarquico,
            ExcluidoCubicacion = Source.ExcluidoCubicacion,
            MotivoNoCubicar = Source.MotivoNoCubicar,
            Observaciones = Source.Observaciones
        };

        return row;
    }
}
