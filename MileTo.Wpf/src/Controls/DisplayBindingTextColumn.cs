using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MileTo.Wpf.Controls;

/// <summary>
/// A DataGridTextColumn that supports a DisplayBinding for values
/// that should display differently when not in edit mode.
/// The binding should typically use a StringFormat like {0:N2},
/// while the column's Binding is used for editing.
/// </summary>
public sealed class DisplayBindingTextColumn : DataGridTextColumn
{
    public BindingBase? DisplayBinding { get; set; }

    /// <summary>
    /// Defaults to -1.
    /// </summary>
    public int SectorSlot { get; set; } = -1;

    /// <summary>
    /// The cell shows DisplayBinding while not editing; edit mode still uses the column's Binding.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var element = base.GenerateElement(cell, dataItem);
        if (DisplayBinding != null && element is TextBlock textBlock)
        {
            textBlock.SetBinding(TextBlock.TextProperty, DisplayBinding);
        }
        return element;
    }
}
