/*
 * Shows a modal editor for one partida's commercial costing rule, working on the copy returned by
 * `source.Clone()`. The constructor builds every control in code and fills each one from that
 * copy. `RefreshFields` enables only the inputs that belong to the chosen exception model. `Apply`
 * writes every control back into the copy and runs `Validate()`, then closes with a true
 * `DialogResult` only when there are no errors. The caller reads the edited copy through `Result`.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

public sealed class CommercialPartidaRuleDialog : Window
{
    /// <summary>
    /// Working copy of the rule. `Apply` writes into it before validating, so `Result` holds the
    /// last attempted values even after a failed validation.
    /// </summary>
    private readonly CommercialPartidaRule rule;
    private readonly CheckBox inherit = new();
    private readonly ComboBox model = new();
    private readonly TextBox unitPrice;
    private readonly TextBox lumpSum;
    private readonly TextBox hours;
    private readonly TextBox hourlyRate;
    private readonly TextBox materials;
    private readonly TextBox expenses;
    private readonly TextBox note;
    public CommercialPartidaRuleDialog(ItemizadoRow item, CommercialPartidaRule source)
    {
        rule = source.Clone();
        Title = "Modelo comercial de la partida"; Width = 510; Height = 590; MinWidth = 460; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "MODELO COMERCIAL DE LA PARTIDA", FontWeight = FontWeights.Bold, FontSize = 16 });
        panel.Children.Add(new TextBlock { Text = item.Item + " · " + item.Descripcion, Margin = new Thickness(0,4,0,14), TextWrapping = TextWrapping.Wrap });
        inherit.Content = "Usar el modelo definido por el proyecto"; inherit.IsChecked = rule.UseProjectModel; inherit.Margin = new Thickness(0,0,0,10);
        panel.Children.Add(inherit);
        panel.Children.Add(new TextBlock { Text = "MODELO DE EXCEPCIÓN", FontWeight = FontWeights.SemiBold });
        // The combo lists every `CommercialCostingModel` value and starts on the rule's current
        // model.
        model.Margin = new Thickness(0,4,0,10); model.ItemsSource = Enum.GetValues<CommercialCostingModel>(); model.SelectedItem = rule.Model;
        panel.Children.Add(model);
        // `AddField` appends a label and then a box, so the order of these calls sets the order of
        // the fields on screen.
        unitPrice = AddField(panel, "Precio unitario CLP", rule.UnitPriceClp);
        lumpSum = AddField(panel, "Monto global CLP", rule.LumpSumClp);
        hours = AddField(panel, "Horas", rule.LaborHours);
        hourlyRate = AddField(panel, "Tarifa hora CLP", rule.LaborHourlyRateClp);
        materials = AddField(panel, "Materiales CLP", rule.MaterialsClp);
        expenses = AddField(panel, "Gastos reembolsables CLP", rule.ReimbursableExpensesClp);
        panel.Children.Add(new TextBlock { Text = "NOTA INTERNA", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,4,0,3) });
        note = new TextBox { Text = rule.InternalNote }; note.Height = 44; note.AcceptsReturn = true; note.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(note);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,16,0,0) };
        var cancel = new Button { Content = "Cancelar", MinWidth = 90, Margin = new Thickness(0,0,8,0) };
        // In WPF, setting `DialogResult` closes a window opened with `ShowDialog` and returns that
        // value to the caller.
        cancel.Click += (_,_) => DialogResult = false;
        var apply = new Button { Content = "Aplicar", MinWidth = 100, IsDefault = true };
        apply.Click += Apply;
        buttons.Children.Add(cancel); buttons.Children.Add(apply); panel.Children.Add(buttons);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The handlers are attached only after every box exists, because `RefreshFields` touches
        // all of them. The call after them sets the initial enabled state.
        inherit.Checked += (_,_) => RefreshFields(); inherit.Unchecked += (_,_) => RefreshFields(); model.SelectionChanged += (_,_) => RefreshFields();
        RefreshFields();
    }
    public CommercialPartidaRule Result => rule;
    private static TextBox AddField(Panel panel, string label, decimal value)
    {
        panel.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,4,0,3) });
        // A zero value shows as an empty box. `"0.##"` keeps at most two decimals, so 12.5 shows
        // as 12.5 in the culture's own decimal separator.
        var box = new TextBox { Text = value == 0 ? "" : value.ToString("0.##", CultureInfo.CurrentCulture) };
        panel.Children.Add(box); return box;
    }
    private void RefreshFields()
    {
        // A null checkbox state counts as unchecked, which lets the rule use its own model.
        var direct = !(inherit.IsChecked ?? false); model.IsEnabled = direct;
        // With nothing selected the fields are enabled as for Apu, which matches none of the
        // three models, so all value boxes are disabled.
        var selected = model.SelectedItem is CommercialCostingModel value ? value : CommercialCostingModel.Apu;
        // `UnitPrice` enables only the unit price box, `LumpSum` only the lump sum box, and
        // `TimeAndMaterials` the four labor and cost boxes.
        unitPrice.IsEnabled = direct && selected == CommercialCostingModel.UnitPrice;
        lumpSum.IsEnabled = direct && selected == CommercialCostingModel.LumpSum;
        var labor = direct && selected == CommercialCostingModel.TimeAndMaterials;
        hours.IsEnabled = labor; hourlyRate.IsEnabled = labor; materials.IsEnabled = labor; expenses.IsEnabled = labor;
    }
    private void Apply(object sender, RoutedEventArgs e)
    {
        // Disabled boxes are parsed and stored too, so values typed for another model stay in the
        // rule.
        rule.UseProjectModel = inherit.IsChecked == true;
        rule.Model = model.SelectedItem is CommercialCostingModel value ? value : CommercialCostingModel.Apu;
        rule.UnitPriceClp = Parse(unitPrice); rule.LumpSumClp = Parse(lumpSum);
        rule.LaborHours = Parse(hours); rule.LaborHourlyRateClp = Parse(hourlyRate);
        rule.MaterialsClp = Parse(materials); rule.ReimbursableExpensesClp = Parse(expenses);
        // `UpdatedAt` is stamped before validation runs, so it changes even when the dialog stays
        // open.
        rule.InternalNote = note.Text?.Trim() ?? ""; rule.UpdatedAt = AppClock.Now;
        var errors = rule.Validate();
        // Each error message goes on its own line, and the dialog stays open so the user can
        // correct the fields.
        if (errors.Count > 0) { AppMessageDialog.Show(Title, string.Join(Environment.NewLine, errors), "Aceptar"); return; }
        DialogResult = true;
    }
    /// <summary>
    /// Empty or unparsable text becomes 0, which mirrors `AddField` showing 0 as blank.
    /// `NumberStyles.Number` accepts group separators, so with a culture whose group separator is a
    /// period, "1.500" parses as 1500.
    /// </summary>
    private static decimal Parse(TextBox box) => decimal.TryParse(box.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : 0;
}
