/*
 * Code-behind for a WPF screen that edits a grid of circuit rows (CircuitoScRowVm) owned by a
 * CubicacionScViewModel, and adds keyboard-driven editing on top of the stock DataGrid.
 * Catalog-backed cells use a shared popup list: CatalogEditor_Loaded makes a text box the active
 * editor, TextChanged filters the list and completes the text inline, and CommitCatalogEditAndMove
 * writes the value through ApplyPropertyToCircuito and moves focus after the grid commits.
 * Location cells can open a per-row floors flyout, tracked in activePisosCircuito, which grid and
 * control key handlers check before their own shortcuts. Other handlers keep the view model's
 * selected circuit in step with the grid's current cell. Column visibility follows the view
 * model's perspective flags, and a header band above the grid is resized and scrolled to match the
 * grid's columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.CubicacionSc;

public partial class CubicacionScView : UserControl, IInGridSearchable
{
    /// <summary>
    /// The text box last loaded as a catalog editor. TextChanged ignores every other box, and
    /// clicks in the popup list commit into this one.
    /// </summary>
    private TextBox? _activeCatalogEditor;
    /// <summary>
    /// Raised while this code writes a text box's Text itself, so that CatalogEditor_TextChanged
    /// returns at once instead of re-filtering and re-completing its own write; each writer resets
    /// it afterwards.
    /// </summary>
    private bool _isInternalCatalogTextUpdate;
    /// <summary>
    /// Set by Back or Delete and cleared by any non-navigation key. While set, TextChanged still
    /// filters but skips inline completion, otherwise the suffix the user just deleted would be
    /// filled straight back in.
    /// </summary>
    private bool _isCatalogBackspacing;
    /// <summary>
    /// Full option list for the active editor's tag. FilterAndShowCatalog reads it, and an empty
    /// list means no popup is shown.
    /// </summary>
    private List<string> _currentCatalogMaster = new();
    /// <summary>
    /// Subset of the master list currently bound to CatalogListBox, ordered as FilterAndShowCatalog
    /// sorted it.
    /// </summary>
    private List<string> _currentFilteredList = new();
    private readonly HashSet<ComboBox> _cancelledFilterCombos = new();
    /// <summary>
    /// Sidebar collapse flag and the width to restore on expand. ApplySidebarCollapseState reads
    /// both.
    /// </summary>
    private bool _isSidebarCollapsed;
    private GridLength _savedSidebarWidth = new GridLength(170);
    /// <summary>
    /// Last width signature computed in OnCircuitosGridLayoutUpdated. It starts at -1 because the
    /// signature is never negative, so the first layout pass always differs by more than 0.5 and
    /// syncs the band widths.
    /// </summary>
    private double _lastTotalGridWidth = -1;
    
    /// <summary>
    /// Tags whose cells take free text: no popup is shown and the text is upper-cased as it is
    /// typed. The tag comparison ignores case, whereas ApplyPropertyToCircuito matches exact case.
    /// </summary>
    internal static bool IsDirectManualInputTag(string? tag)
    {
        return string.Equals(tag, "Tipo", StringComparison.OrdinalIgnoreCase) || 
               string.Equals(tag, "Fase", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Marker stored in an editor's Tag when Escape cancels the edit. TryConsumeEditor sees it on
    /// LostFocus, clears it and skips the write-back, so the cancelled text never reaches the row.
    /// </summary>
    internal const string CancelledEditTag = "cancelled";

    /// <summary>
    /// Write-back for the Tipo editor when it loses focus. Nothing is written if the edit was
    /// cancelled, the DataContext is not a row, or the row is not editable.
    /// </summary>
    internal void TipoEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryConsumeEditor(sender, out var tb, out var row) && row!.CanEdit)
            row.Tipo = tb.Text;
    }

    /// <summary>
    /// Same write-back as TipoEditor_LostFocus, aimed at the Fase property.
    /// </summary>
    internal void FaseEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryConsumeEditor(sender, out var tb, out var row) && row!.CanEdit)
            row.Fase = tb.Text;
    }

    /// <summary>
    /// Central setter used by every catalog and manual editor: the target is a property name taken
    /// from the editor's Tag. Names with no case here are ignored without error, and rows whose
    /// CanEdit is false are left unchanged.
    /// </summary>
    internal static void ApplyPropertyToCircuito(CircuitoScRowVm row, string target, string value)
    {
        if (!row.CanEdit)
            return;

        switch (target)
        {
            case "Tipo":
                row.Tipo = value;
                break;
            case "Fase":
                row.Fase = value;
                break;
            case "ConductorDistribucion":
                row.ConductorDistribucion = value;
                break;
            case "SeccionDistribucion":
                row.SeccionDistribucion = value;
                break;
            case "TipoTuberia":
                row.TipoTuberia = value;
                break;
            case "TipoTuberia2":
                row.TipoTuberia2 = value;
                break;
            case "SeccionTuberia":
                row.SeccionTuberia = value;
                break;
            case "SeccionTuberia2":
                row.SeccionTuberia2 = value;
                break;
            case "ConductorDerivacion":
                row.ConductorDerivacion = value;
                break;
            case "SeccionDerivacion":
                row.SeccionDerivacion = value;
                break;
        }
    }

    /// <summary>
    /// Maps an editor tag to its view-model option collection; paired tags such as TipoTuberia and
    /// TipoTuberia2 share one list. An unknown tag or a missing view model yields an empty list,
    /// which keeps the popup closed.
    /// </summary>
    private List<string> GetCatalogOptionsByTag(string? tag)
    {
        var vm = DataContext as CubicacionScViewModel ?? Vm;
        if (vm == null) return new List<string>();

        System.Collections.ObjectModel.ObservableCollection<string>? source = tag switch
        {
            "TipoTuberia" or "TipoTuberia2" => vm.TiposTuberia,
            "SeccionTuberia" or "SeccionTuberia2" => vm.DiametrosTuberia,
            "ConductorDistribucion" or "ConductorDerivacion" => vm.TiposConductor,
            "SeccionDistribucion" or "SeccionDerivacion" => vm.SeccionesConductor,
            "Tipo" => vm.Tipos,
            "Fase" => vm.Fases,
            "TipoRecorrido" => vm.TiposRecorrido,
            "TipoBandeja" => vm.TiposBandeja,
            _ => null
        };

        // Blank entries are dropped and ToList builds a new list, so the sorting and filtering
        // done later never touch the view model's collection.
        return source?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
    }

    /// <summary>
    /// Runs when a catalog cell's editing template loads. The box becomes the active editor and the
    /// backspace flag is reset so the first keystroke completes normally.
    /// </summary>
    private void CatalogEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;

        _activeCatalogEditor = tb;
        _isCatalogBackspacing = false;

        var tag = tb.Tag as string;

        // Free-text cells empty both lists as well as closing the popup, so arrow keys cannot pick
        // up options left over from the previous editor.
        if (IsDirectManualInputTag(tag))
        {
            CatalogPopup.IsOpen = false;
            _currentCatalogMaster = new List<string>();
            _currentFilteredList = new List<string>();

            tb.Focus();
            if (tb.Text.Length > 0)
                tb.SelectAll();

            return;
        }

        // Options are fetched fresh on every load, so catalog changes in the view model show up
        // the next time a cell is edited.
        _currentCatalogMaster = GetCatalogOptionsByTag(tag);

        CatalogPopup.PlacementTarget = tb;
        // The popup is at least as wide as the cell, with a floor of 120 px: a 90 px cell gets a
        // 120 px list, a 200 px cell a 200 px list.
        if (CatalogPopup.Child is FrameworkElement child)
            child.MinWidth = Math.Max(tb.ActualWidth, 120);

        // Opens the list filtered by the cell's current value, with the best match preselected,
        // before the box takes focus.
        FilterAndShowCatalog(tb.Text, true);

        tb.Focus();
        // Selecting the whole value only when nothing is selected lets the first typed character
        // replace it, without discarding a selection the template already set.
        if (tb.Text.Length > 0 && tb.SelectionLength == 0)
            tb.SelectAll();
    }

    /// <summary>
    /// Rebuilds the filtered list from the master list, binds it, preselects a match and opens the
    /// popup only when at least one option survives. Callers pass either the full text or only the
    /// typed part of it.
    /// </summary>
    private void FilterAndShowCatalog(string? currentText, bool autoSelectFirst)
    {
        if (_currentCatalogMaster.Count == 0)
        {
            CatalogPopup.IsOpen = false;
            return;
        }

        // The comma-to-dot copy lets decimal values match in either notation, as in the numeric
        // clause below.
        string query = (currentText ?? "").Trim();
        string queryNum = query.Replace(',', '.');

        // An empty query shows every option in catalog order.
        if (string.IsNullOrEmpty(query))
        {
            _currentFilteredList = _currentCatalogMaster.ToList();
        }
        else
        {
            // An option is kept if it contains the query, or if its leading number (comma read as
            // dot) begins with the query. Example: option "2,5 mm" and query "2.5": Contains
            // fails, but the leading number becomes "2.5", which starts with "2.5", so the option
            // is kept. Options that begin with the query come first, then shorter ones: for "PVC",
            // "PVC 20" sorts before "TUBO PVC".
            _currentFilteredList = _currentCatalogMaster
                .Where(x =>
                    x.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (System.Text.RegularExpressions.Regex.IsMatch(x.Replace(',', '.'), @"^[0-9]+") && 
                     System.Text.RegularExpressions.Regex.Match(x.Replace(',', '.'), @"^([0-9]+(\.[0-9]+)?)").Value.StartsWith(queryNum, StringComparison.OrdinalIgnoreCase))
                )
                .OrderByDescending(x => x.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => x.Length)
                .ToList();
        }

        // Assigned before the empty check, so the list box never keeps items from an earlier
        // query.
        CatalogListBox.ItemsSource = _currentFilteredList;

        if (_currentFilteredList.Count == 0)
        {
            CatalogPopup.IsOpen = false;
            return;
        }

        // FindBestCatalogMatch returns null for an empty query, so in that case the first option
        // is preselected.
        var bestMatch = FindBestCatalogMatch(_currentFilteredList, query)
                        ?? _currentFilteredList.FirstOrDefault();

        // Without autoSelectFirst the selection is cleared, so Enter then commits the typed text
        // rather than a highlighted option.
        if (autoSelectFirst && bestMatch != null)
        {
            CatalogListBox.SelectedItem = bestMatch;
            CatalogListBox.ScrollIntoView(bestMatch);
        }
        else
        {
            CatalogListBox.SelectedItem = null;
        }

        CatalogPopup.IsOpen = true;
    }

    /// <summary>
    /// Filtering and inline completion for catalog editors, plus live upper-casing and
    /// write-through for free-text editors.
    /// </summary>
    private void CatalogEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips writes made by this code and changes in any editor other than the active one, such
        // as a recycled cell.
        if (_isInternalCatalogTextUpdate) return;
        if (sender is not TextBox tb || tb != _activeCatalogEditor) return;

        var tag = tb.Tag as string;

        // Free-text cells upper-case the text as it is typed and push it to the row on every
        // keystroke, so the row stays current even if the cell is never committed.
        if (IsDirectManualInputTag(tag))
        {
            CatalogPopup.IsOpen = false;
            string rawText = tb.Text ?? "";
            string upperText = rawText.ToUpperInvariant();
            if (rawText != upperText)
            {
                // Reassigning Text raises TextChanged again; the guard stops that event from
                // running this branch a second time. The caret index is put back because replacing
                // Text moves it.
                _isInternalCatalogTextUpdate = true;
                int cursor = tb.SelectionStart;
                tb.Text = upperText;
                tb.SelectionStart = cursor;
                _isInternalCatalogTextUpdate = false;
            }

            if (tb.DataContext is CircuitoScRowVm manualRow && manualRow.CanEdit)
            {
                ApplyPropertyToCircuito(manualRow, tag!, upperText);
            }

            return;
        }

        string currentFullText = tb.Text ?? "";
        int selectionStart = tb.SelectionStart;

        // When an inline completion is selected and the caret is not at the end, only the text
        // before the selection counts as typed. Example: text "PVC 20" with "C 20" selected from
        // index 2 gives the query "PV".
        string query = (tb.SelectionLength > 0 && selectionStart < currentFullText.Length)
                       ? currentFullText.Substring(0, selectionStart).Trim()
                       : currentFullText.Trim();

        FilterAndShowCatalog(query, true);

        // Inline completion is skipped right after Back or Delete, and for an empty query.
        if (!_isCatalogBackspacing && !string.IsNullOrEmpty(query))
        {
            // The filtered list is searched first, then the master list, so a match is still found
            // when the filter and the ranking disagree.
            var inlineMatch = FindBestCatalogMatch(_currentFilteredList, query)
                              ?? FindBestCatalogMatch(_currentCatalogMaster, query);
            if (inlineMatch != null)
            {
                CatalogListBox.SelectedItem = inlineMatch;
                CatalogListBox.ScrollIntoView(inlineMatch);

                _isInternalCatalogTextUpdate = true;
                try
                {
                    tb.Text = inlineMatch;
                    // Works out how much of the completed text counts as typed. Match "PVC 20" for
                    // query "pv" gives 2, so "C 20" is selected and the next keystroke overwrites
                    // it. Match "TUBO PVC" for "pvc" is a contains-hit at index 5, giving 8, which
                    // leaves the caret at the end with nothing selected. A numeric-only hit such
                    // as "2.5 mm" for "2,5" falls back to the query length, 3, and selects " mm".
                    int typedLength = inlineMatch.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                                      ? query.Length
                                      : inlineMatch.IndexOf(query, StringComparison.OrdinalIgnoreCase) is var idx && idx >= 0
                                        ? idx + query.Length
                                        : query.Length;
                    // The clamp keeps SelectionStart within the new text.
                    typedLength = Math.Min(typedLength, inlineMatch.Length);
                    tb.SelectionStart = typedLength;
                    tb.SelectionLength = inlineMatch.Length - typedLength;
                }
                finally
                {
                    _isInternalCatalogTextUpdate = false;
                }
            }
        }
    }

    /// <summary>
    /// Key routing for catalog and free-text editors: popup toggle and navigation, commit-and-move
    /// on Enter, Tab and arrows, and the Alt+D shortcut.
    /// </summary>
    private void CatalogEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;

        bool isDirectManual = IsDirectManualInputTag(tb.Tag as string);

        // Back and Delete only set the flag and are left to the TextBox, so the character is
        // removed before TextChanged runs.
        if (e.Key == Key.Back || e.Key == Key.Delete)
        {
            _isCatalogBackspacing = true;
            return;
        }

        // Navigation keys keep the backspace flag. Any other key clears it, so the next typed
        // character completes inline again.
        bool isNavigationKey = e.Key is Key.Tab or Key.Enter or Key.Escape or Key.Left or Key.Up or Key.Right or Key.Down or Key.F4;
        if (!isNavigationKey)
            _isCatalogBackspacing = false;

        // Ctrl+D is left unhandled here, so other handlers still receive it.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.D)
            return;

        bool altPressed = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        // With Alt held, WPF reports the key in SystemKey and sets Key to Key.System, so both
        // properties are checked. If the toggle does not apply, the key falls through to the
        // checks below.
        if (altPressed && (e.SystemKey == Key.D || e.Key == Key.D))
        {
            if (TryToggleCircuitoDisponible())
            {
                e.Handled = true;
                return;
            }
        }

        // F4 or Alt+Down toggles the popup for catalog cells. Free-text cells swallow it so the
        // default behaviour does not run.
        if (e.Key == Key.F4 || (altPressed && (e.SystemKey == Key.Down || e.Key == Key.Down)))
        {
            if (isDirectManual)
            {
                e.Handled = true;
                return;
            }

            if (CatalogPopup.IsOpen)
                CatalogPopup.IsOpen = false;
            else
                FilterAndShowCatalog(tb.Text, true);

            e.Handled = true;
            return;
        }

        // Enter commits and moves down a row; Shift+Enter moves up.
        if (e.Key == Key.Enter)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            CommitCatalogEditAndMove(tb, moveDown: true, shift: shift);
            e.Handled = true;
            return;
        }

        // Tab commits and moves to the next column; Shift+Tab to the previous one.
        if (e.Key == Key.Tab)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            CommitCatalogEditAndMove(tb, moveDown: false, shift: shift);
            e.Handled = true;
            return;
        }

        // The first Escape only closes the popup. A second Escape, with the popup closed, cancels
        // the cell edit.
        if (e.Key == Key.Escape)
        {
            if (CatalogPopup.IsOpen)
            {
                CatalogPopup.IsOpen = false;
                e.Handled = true;
                return;
            }
            CircuitosGrid.CancelEdit(DataGridEditingUnit.Cell);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            // In free-text cells Up and Down commit and move rows; Up passes shift so the step is
            // -1.
            if (isDirectManual)
            {
                CommitCatalogEditAndMove(tb, moveDown: true, shift: e.Key == Key.Up);
                e.Handled = true;
                return;
            }

            // With the popup closed, Down opens it, while Up commits and moves to the row above.
            if (!CatalogPopup.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    FilterAndShowCatalog(tb.Text, true);
                    e.Handled = true;
                }
                else
                {
                    CommitCatalogEditAndMove(tb, moveDown: true, shift: true);
                    e.Handled = true;
                }
                return;
            }

            // With an empty list the key is not handled here. Selection wraps at both ends: with 3
            // items, Down from index 2 goes to 0 and Up from 0 goes to 2; with nothing selected,
            // Down picks 0 and Up picks the last item.
            int count = CatalogListBox.Items.Count;
            if (count > 0)
            {
                int idx = CatalogListBox.SelectedIndex;
                int newIdx = (e.Key == Key.Down)
                             ? (idx < 0 ? 0 : (idx + 1 >= count ? 0 : idx + 1))
                             : (idx <= 0 ? count - 1 : idx - 1);
                CatalogListBox.SelectedIndex = newIdx;

                // The highlighted option is copied into the box under the guard, so browsing the
                // list does not re-filter it, and the whole value is selected so typing replaces
                // it.
                if (CatalogListBox.SelectedItem is string selected)
                {
                    _isInternalCatalogTextUpdate = true;
                    try
                    {
                        tb.Text = selected;
                        tb.SelectAll();
                    }
                    finally
                    {
                        _isInternalCatalogTextUpdate = false;
                    }
                    CatalogListBox.ScrollIntoView(selected);
                }
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Closes the popup unless focus moved into it, then writes the box's text to the row property
    /// named by its Tag. Rows that are not editable are left unchanged.
    /// </summary>
    private void CatalogEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (CatalogPopup.IsOpen && !CatalogPopup.IsKeyboardFocusWithin)
        {
            CatalogPopup.IsOpen = false;
        }

        if (sender is TextBox tb)
        {
            if (tb.DataContext is CircuitoScRowVm row && row.CanEdit)
            {
                if (tb.Tag is string targetProp)
                {
                    ApplyPropertyToCircuito(row, targetProp, tb.Text);
                }
            }
        }
    }

    /// <summary>
    /// A click on a list item commits that option and moves to the next column. Handling the event
    /// stops the list box's own click processing, so focus is not moved into the list first.
    /// </summary>
    private void CatalogListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject depObj)
        {
            var lbItem = FindAncestor<ListBoxItem>(depObj);
            if (lbItem != null)
            {
                if (lbItem.DataContext is string selected)
                {
                    if (_activeCatalogEditor != null)
                    {
                        CatalogListBox.SelectedItem = selected;
                        CommitCatalogEditAndMove(_activeCatalogEditor, moveDown: false, shift: false);
                        e.Handled = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves the value to commit, writes it to the row, commits the grid cell and row, then
    /// moves focus either vertically (moveDown) or across columns, with shift reversing direction.
    /// </summary>
    private void CommitCatalogEditAndMove(TextBox tb, bool moveDown, bool shift = false)
    {
        string selected;

        // Free-text cells commit their trimmed, upper-cased text.
        if (IsDirectManualInputTag(tb.Tag as string))
        {
            selected = (tb.Text ?? "").Trim().ToUpperInvariant();
        }
        else
        {
            // In catalog cells the highlighted option wins over what was typed. Typing "pv" while
            // "PVC 20" is highlighted commits "PVC 20"; typed text is used only when nothing is
            // highlighted.
            selected = CatalogListBox.SelectedItem as string ?? tb.Text.Trim();
            if (string.IsNullOrWhiteSpace(selected) && !string.IsNullOrWhiteSpace(tb.Text))
                selected = tb.Text.Trim();
        }

        // The popup is closed before focus changes, so CatalogEditor_LostFocus does not find it
        // open.
        CatalogPopup.IsOpen = false;

        // The column and row are resolved from the editor first and then from the grid's current
        // or selected state, so a commit from the list (where the editor is not the event source)
        // still finds its row.
        DataGridCell? cell = FindAncestor<DataGridCell>(tb);
        DataGridColumn? column = cell?.Column ?? CircuitosGrid.CurrentCell.Column;
        CircuitoScRowVm? rowItem = (tb.DataContext as CircuitoScRowVm)
                                   ?? (cell as FrameworkElement)?.DataContext as CircuitoScRowVm
                                   ?? CircuitosGrid.CurrentCell.Item as CircuitoScRowVm
                                   ?? CircuitosGrid.SelectedItem as CircuitoScRowVm;

        // The index is taken now, before the commits below, and the deferred move is computed from
        // it.
        int rowIndex = rowItem != null
                       ? CircuitosGrid.Items.IndexOf(rowItem)
                       : CircuitosGrid.SelectedIndex;

        string? targetProp = tb.Tag as string;
        if (targetProp != null && rowItem != null)
        {
            ApplyPropertyToCircuito(rowItem, targetProp, selected);
        }

        // The box receives the committed value under the guard, so the grid's own commit reads the
        // same value without triggering a refilter.
        _isInternalCatalogTextUpdate = true;
        try
        {
            tb.Text = selected;
        }
        finally
        {
            _isInternalCatalogTextUpdate = false;
        }

        // Focus leaves the editor before the grid commits, which also raises
        // CatalogEditor_LostFocus and its write-back.
        Keyboard.ClearFocus();
        CircuitosGrid.Focus();
        CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);

        if (moveDown)
        {
            // Row 4 with Shift gives target 3; at the first or last row the target is out of range
            // and focus stays where the commit left it.
            int step = shift ? -1 : 1;
            int targetRow = rowIndex + step;
            
            if (targetRow >= 0 && targetRow < CircuitosGrid.Items.Count && column != null)
            {
                // The move is queued at Input priority, after the current key event finishes, and
                // the edits are committed again at that point before focusing the target cell.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    DataGridExcelNavigation.FocusCell(CircuitosGrid, targetRow, column);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        else
        {
            if (column != null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    // Tab-style moves wrap to the next or previous row at the row's ends, measured
                    // from the row that was just committed.
                    DataGridExcelNavigation.MoveToColumnOffset(CircuitosGrid, column, shift ? -1 : 1, wrapRows: true, currentRowItem: rowItem);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }

    /// <summary>
    /// Ranks a single best option for a query: exact text (trimmed, any case), then an equal
    /// leading number, then the shortest option that starts with the query, then the shortest that
    /// contains it. Example: options "25 mm", "2.5 mm" and query "2,5": no exact hit; the leading
    /// numbers are "25" and "2.5", so "2.5 mm" is returned. The untrimmed option is returned, and a
    /// blank query or an all-blank catalog gives null.
    /// </summary>
    internal static string? FindBestCatalogMatch(IEnumerable<string> catalog, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;

        query = query.Trim();
        var items = catalog.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        if (items.Count == 0) return null;

        var exact = items.FirstOrDefault(x => string.Equals(x.Trim(), query, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        string queryNum = query.Replace(',', '.');
        var numericMatch = items.FirstOrDefault(x =>
        {
            // The captured group is the leading integer or decimal, read after commas have been
            // turned into dots, so "2,5 mm2" yields "2.5".
            var m = System.Text.RegularExpressions.Regex.Match(x.Trim().Replace(',', '.'), @"^([0-9]+(\.[0-9]+)?)");
            return m.Success && string.Equals(m.Groups[1].Value, queryNum, StringComparison.OrdinalIgnoreCase);
        });
        if (numericMatch != null) return numericMatch;

        var prefixMatch = items
            .Where(x => x.Trim().StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Trim().Length)
            .FirstOrDefault();
        if (prefixMatch != null) return prefixMatch;

        var containsMatch = items
            .Where(x => x.Trim().Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Trim().Length)
            .FirstOrDefault();
        if (containsMatch != null) return containsMatch;

        return null;
    }

    /// <summary>
    /// Commits a focused cell editor during a mouse click or a view-model request. An editor Tag
    /// that names a property takes priority; otherwise the column header picks the property.
    /// Headers with no branch below change nothing.
    /// </summary>
    internal static void CommitCircuitoCellEditor(TextBox textBox, ComboBox? parentCombo, DataGridColumn column, CircuitoScRowVm row)
    {
        if (!row.CanEdit)
            return;

        // Tagged editors go through the same property map as the catalog editors.
        string? forcedTag = textBox?.Tag as string;
        if (forcedTag != null && !string.IsNullOrEmpty(forcedTag))
        {
            ApplyPropertyToCircuito(row, forcedTag, textBox!.Text);
            return;
        }

        var header = column.Header?.ToString() ?? "";
        string newValue = textBox?.Text ?? "";

        if (header.Equals("SIST", StringComparison.OrdinalIgnoreCase))
        {
            row.Tipo = newValue;
        }
        else if (header.Equals("ALIM", StringComparison.OrdinalIgnoreCase))
        {
            row.Fase = newValue;
        }
        else if (header.Equals("UBICACIÓN", StringComparison.OrdinalIgnoreCase) || header.Equals("UBICACION", StringComparison.OrdinalIgnoreCase))
        {
            // Location text is ignored for rows that have floors, whose location comes from the
            // floors flyout instead.
            if (!row.TienePisos) row.Ubicacion = newValue;
        }
        else if (header.StartsWith("L. BAND", StringComparison.OrdinalIgnoreCase))
        {
            // Numeric columns are parsed with TryParseFlexibleDecimal; text it cannot parse leaves
            // the current value unchanged.
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.LargoBandeja = val;
        }
        else if (header.StartsWith("L. PVC", StringComparison.OrdinalIgnoreCase))
        {
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.LargoTuberia = val;
        }
        else if (header.StartsWith("MONTAJ", StringComparison.OrdinalIgnoreCase) || header.Equals("LUMINARIA", StringComparison.OrdinalIgnoreCase))
        {
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.MontajesAlumbrado = val;
        }
        else if (header.Equals("5/8\"", StringComparison.OrdinalIgnoreCase))
        {
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.Cajas58 = val;
        }
        else if (header.Equals("A11", StringComparison.OrdinalIgnoreCase))
        {
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.Cajas100x100 = val;
        }
        else if (header.Equals("A01", StringComparison.OrdinalIgnoreCase))
        {
            if (DataGridExcelNavigation.TryParseFlexibleDecimal(newValue, out var val))
                row.Cajas100x65 = val;
        }
    }

    /// <summary>
    /// Shared opening step for LostFocus write-backs. The sender must be a TextBox because of the
    /// direct cast. A cancelled editor has its marker cleared, so a reused box writes normally next
    /// time, and the method returns false, as it also does when the DataContext is not a row.
    /// </summary>
    private static bool TryConsumeEditor(object sender, out TextBox textBox, out CircuitoScRowVm? row)
    {
        textBox = (TextBox)sender;
        row = null;
        if (Equals(textBox.Tag, CancelledEditTag))
        {
            textBox.Tag = null;
            return false;
        }

        if (textBox.DataContext is not CircuitoScRowVm rowVm)
            return false;
        row = rowVm;
        return true;
    }

    /// <summary>
    /// Direct cast: a null DataContext gives null, while a DataContext of another type throws.
    /// </summary>
    private CubicacionScViewModel? Vm => (CubicacionScViewModel?)DataContext;

    /// <summary>
    /// IInGridSearchable members hand off to the search overlay over the circuits grid.
    /// </summary>
    public void OpenGridSearch() => CircuitosSearchOverlay.Open();

    public void StepGridSearch(bool backward)
    {
        if (backward)
            CircuitosSearchOverlay.FindPrevious();
        else
            CircuitosSearchOverlay.FindNext();
    }

    public void CloseGridSearch() => CircuitosSearchOverlay.Close();

    public bool IsGridSearchOpen => CircuitosSearchOverlay.IsOpen;

    private void OnOpenSearchClick(object sender, RoutedEventArgs e) => CircuitosSearchOverlay.Open();

    private void OnFindExecuted(object? sender, ExecutedRoutedEventArgs e) => CircuitosSearchOverlay.Open();

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        MileTo.Wpf.Controls.Tour.TourEngine.StartTour(this, MileTo.Wpf.Controls.Tour.TourCatalog.CubicacionScTour);
    }

    /// <summary>
    /// Navigation prefers the cuadro id and falls back to its name; SelectCuadroAndCircuito matches
    /// against both.
    /// </summary>
    public void ApplyNavContext(CubicacionScNavigationContext ctx)
    {
        SelectCuadroAndCircuito(ctx.CuadroId ?? ctx.CuadroNombre, ctx.CircuitoId);
    }

    /// <summary>
    /// Selects a cuadro by id or name, then a circuit inside it. Either step is skipped when its
    /// argument is blank or has no match.
    /// </summary>
    public void SelectCuadroAndCircuito(string? cuadroId, string? circuitoId)
    {
        if (Vm is null)
            return;

        if (!string.IsNullOrWhiteSpace(cuadroId))
        {
            var cuadroMatch = Vm.Cuadros.FirstOrDefault(c =>
                string.Equals(c.Id, cuadroId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Nombre, cuadroId, StringComparison.OrdinalIgnoreCase));
            if (cuadroMatch is not null)
                Vm.SelectedCuadro = cuadroMatch;
        }

        if (!string.IsNullOrWhiteSpace(circuitoId))
        {
            // The circuit lookup is queued at Loaded priority, after work queued by the cuadro
            // change at higher priority, and re-reads Vm when it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Vm is null)
                    return;
                // The first row in list order meeting any test wins, so a row whose description
                // contains "C3" can be chosen ahead of circuit number 3 if it comes earlier. Id
                // and number comparisons ignore case; "C" plus the number is also accepted.
                var circuitoMatch = Vm.CircuitosFiltrados.FirstOrDefault(c =>
                    string.Equals(c.Id, circuitoId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Numero.ToString(), circuitoId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals($"C{c.Numero}", circuitoId, StringComparison.OrdinalIgnoreCase) ||
                    c.Descripcion.Contains(circuitoId, StringComparison.OrdinalIgnoreCase));
                if (circuitoMatch is not null)
                    Vm.SelectedCircuito = circuitoMatch;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Opens the floors flyout for the row behind the clicked button, unless the view model is
    /// read-only.
    /// </summary>
    private void PisosBtn_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null && !Vm.CanEdit)
            return;

        if (sender is not FrameworkElement { DataContext: CircuitoScRowVm vm })
            return;

        OpenPisosFlyout(vm, Vm!.ZonasProyecto);
    }

    /// <summary>
    /// Closes the flyout once keyboard focus leaves its visual subtree, including when no element
    /// receives focus (a null NewFocus).
    /// </summary>
    private void PisosFlyout_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not DependencyObject root)
            return;

        var newFocus = e.NewFocus as DependencyObject;
        if (newFocus != null && IsInSameTree(newFocus, root))
            return;

        ClosePisosFlyout();
    }

    /// <summary>
    /// Walks up the parents returned by VisualTreeHelperSafe.GetParentSafe until the root is found
    /// or the chain ends.
    /// </summary>
    private static bool IsInSameTree(DependencyObject node, DependencyObject root)
    {
        for (DependencyObject? current = node; current != null; current = VisualTreeHelperSafe.GetParentSafe(current))
        {
            if (ReferenceEquals(current, root))
                return true;
        }

        return false;
    }

    // -----------------------------------------------------------------
    // Ubicación (Pisos) — editor inline con flyout emergente bajo cada celda.
    // -----------------------------------------------------------------

    private CircuitoScRowVm? activePisosCircuito;

    /// <summary>
    /// Records the row as the active flyout, fills its per-zone floor entries from the project
    /// zones, then sets the row flag that marks its popup open. Read-only view models do nothing.
    /// </summary>
    internal void OpenPisosFlyout(CircuitoScRowVm vm, IReadOnlyList<ZonaProyecto> zonasProyecto)
    {
        if (Vm is not null && !Vm.CanEdit)
            return;

        activePisosCircuito = vm;
        vm.PopulateZonaPisos(zonasProyecto);
        vm.PisosPopupOpen = true;
    }

    /// <summary>
    /// Clears the row's popup flag and returns focus to that row's Ubicacion cell, or to the grid's
    /// active cell if the row is gone or the column is missing. activePisosCircuito is left set
    /// here; CommitActivePisosFlyout clears it when the popup's Closed handler runs.
    /// </summary>
    internal void ClosePisosFlyout()
    {
        var circuitoToRestore = activePisosCircuito;
        if (activePisosCircuito is not null)
            activePisosCircuito.PisosPopupOpen = false;

        if (circuitoToRestore is not null)
        {
            int rowIndex = CircuitosGrid.Items.IndexOf(circuitoToRestore);
            if (rowIndex >= 0 && ColUbicacion is not null)
            {
                DataGridExcelNavigation.FocusCell(CircuitosGrid, rowIndex, ColUbicacion);
                return;
            }
        }

        EnsureActiveCellSelected();
    }

    private void PisosPopup_Opened(object? sender, EventArgs e)
    {
        if (sender is not Popup popup || popup.Child is null)
            return;

        // The first text box in the popup is focused at Input priority, after the popup content
        // has been laid out, and its value is selected so typing replaces it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var textBox = FindDescendant<TextBox>(popup.Child);
            if (textBox is null)
                return;

            textBox.Focus();
            textBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void PisosPopup_Closed(object? sender, EventArgs e)
    {
        CommitActivePisosFlyout();
    }

    /// <summary>
    /// Commits the active row's floor values and ends flyout mode; grid typing and grid shortcuts
    /// are unblocked again.
    /// </summary>
    internal void CommitActivePisosFlyout()
    {
        activePisosCircuito?.CommitZonaPisos();
        activePisosCircuito = null;
    }

    /// <summary>
    /// Keys on the flyout itself: Escape and Alt+P close it, and Alt+A closes it and opens the
    /// artefactos panel for the same row. "Alt only" means Alt without Ctrl; Shift may still be
    /// held.
    /// </summary>
    private void PisosFlyout_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            ClosePisosFlyout();
            CircuitosGrid?.Focus();
            e.Handled = true;
            return;
        }

        bool altOnly = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
                       && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.None;

        if (altOnly && (e.SystemKey == Key.P || e.Key == Key.P))
        {
            ClosePisosFlyout();
            CircuitosGrid?.Focus();
            e.Handled = true;
            return;
        }

        if (altOnly && (e.SystemKey == Key.A || e.Key == Key.A))
        {
            // The row is captured first because ClosePisosFlyout leads to activePisosCircuito
            // being cleared.
            var circuitoToRestore = activePisosCircuito;
            ClosePisosFlyout();
            if (circuitoToRestore is not null && Vm is not null && Vm.OpenArtefactosCommand.CanExecute(circuitoToRestore))
            {
                Vm.OpenArtefactosCommand.Execute(circuitoToRestore);
            }
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Keys inside a flyout text box. The close shortcuts match PisosFlyout_PreviewKeyDown, then
    /// Tab, Enter, arrows and edge Left/Right move between the paired inputs or leave the flyout.
    /// </summary>
    private void PisosPopupInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        if (e.Key == Key.Escape)
        {
            ClosePisosFlyout();
            CircuitosGrid?.Focus();
            e.Handled = true;
            return;
        }

        bool altOnly = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
                       && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.None;

        if (altOnly && (e.SystemKey == Key.P || e.Key == Key.P))
        {
            ClosePisosFlyout();
            CircuitosGrid?.Focus();
            e.Handled = true;
            return;
        }

        if (altOnly && (e.SystemKey == Key.A || e.Key == Key.A))
        {
            var circuitoToRestore = activePisosCircuito;
            ClosePisosFlyout();
            if (circuitoToRestore is not null && Vm is not null && Vm.OpenArtefactosCommand.CanExecute(circuitoToRestore))
            {
                Vm.OpenArtefactosCommand.Execute(circuitoToRestore);
            }
            e.Handled = true;
            return;
        }

        var itemsControl = FindAncestor<ItemsControl>(tb);
        if (itemsControl is null)
            return;

        // The boxes come in pairs (tray metres Tag "0", conduit metres Tag "1") in visual order,
        // so ±1 moves within a zone and ±2 moves to the same field of the next zone.
        var pisosInRowBig = new List<TextBox>();
        // Every text box under the nearest ItemsControl, in visual order, forms the index space
        // used by the moves below.
        CollectDescendants(itemsControl, pisosInRowBig);
        var indexBig = pisosInRowBig.IndexOf(tb);
        if (indexBig < 0)
            return;

        // A Tag of "0" marks the first box of a pair, which decides the direction of edge
        // Left/Right moves.
        bool isBigInput = Equals(tb.Tag, "0");
        bool shiftBig = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (e.Key == Key.Tab)
        {
            if (!shiftBig)
            {
                // Tab walks every box in order; from the last one it closes the flyout and focuses
                // the row's L. BAND cell, or L. PVC if that column is absent.
                if (indexBig < pisosInRowBig.Count - 1)
                {
                    FocusIfInRange(pisosInRowBig, indexBig + 1);
                }
                else
                {
                    var circuitoToRestore = activePisosCircuito;
                    ClosePisosFlyout();
                    if (circuitoToRestore is not null)
                    {
                        int rowIndex = CircuitosGrid.Items.IndexOf(circuitoToRestore);
                        var targetColumn = ColLBand ?? ColLPvc;
                        if (rowIndex >= 0 && targetColumn is not null)
                        {
                            DataGridExcelNavigation.FocusCell(CircuitosGrid, rowIndex, targetColumn);
                        }
                    }
                }
            }
            else
            {
                // Shift+Tab from the first box closes the flyout and goes back to the ALIM cell,
                // or SIST if that column is absent.
                if (indexBig > 0)
                {
                    FocusIfInRange(pisosInRowBig, indexBig - 1);
                }
                else
                {
                    var circuitoToRestore = activePisosCircuito;
                    ClosePisosFlyout();
                    if (circuitoToRestore is not null)
                    {
                        int rowIndex = CircuitosGrid.Items.IndexOf(circuitoToRestore);
                        var targetColumn = ColAlim ?? ColSist;
                        if (rowIndex >= 0 && targetColumn is not null)
                        {
                            DataGridExcelNavigation.FocusCell(CircuitosGrid, rowIndex, targetColumn);
                        }
                    }
                }
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // Enter jumps to the same field in the next zone. With 3 zones (6 boxes), index 4
            // targets 6, which is past the end, so the flyout closes and the Ubicacion cell is
            // focused.
            int nextIndex = indexBig + 2;
            if (nextIndex < pisosInRowBig.Count)
            {
                FocusIfInRange(pisosInRowBig, nextIndex);
            }
            else
            {
                var circuitoToRestore = activePisosCircuito;
                ClosePisosFlyout();
                if (circuitoToRestore is not null)
                {
                    int rowIndex = CircuitosGrid.Items.IndexOf(circuitoToRestore);
                    if (rowIndex >= 0 && ColUbicacion is not null)
                    {
                        DataGridExcelNavigation.FocusCell(CircuitosGrid, rowIndex, ColUbicacion);
                    }
                }
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            // Up and Down move by one zone (±2); a target outside the list is ignored, but the key
            // is still consumed.
            int offset = e.Key == Key.Up ? -2 : 2;
            int target = indexBig + offset;
            FocusIfInRange(pisosInRowBig, target);
            e.Handled = true;
            return;
        }

        // Right at the end of a first box moves to its pair, and Left at the start of a second box
        // moves back, so arrows cross the pair only at the text's edges.
        if (e.Key == Key.Right && isBigInput && IsAtBoundary(tb, left: false))
        {
            FocusIfInRange(pisosInRowBig, indexBig + 1);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Left && !isBigInput && IsAtBoundary(tb, left: true))
        {
            FocusIfInRange(pisosInRowBig, indexBig - 1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A fully selected value counts as being at both edges: with "12" all selected, Right moves on
    /// at once instead of deselecting.
    /// </summary>
    private static bool IsAtBoundary(TextBox tb, bool left)
    {
        if (tb.SelectionLength == tb.Text.Length)
            return true;

        return left ? tb.CaretIndex == 0 : tb.CaretIndex == tb.Text.Length;
    }

    /// <summary>
    /// Out-of-range indexes do nothing. Otherwise the box is focused with its text selected so
    /// typing replaces it.
    /// </summary>
    private static void FocusIfInRange(List<TextBox> boxes, int index)
    {
        if (index < 0 || index >= boxes.Count)
            return;

        boxes[index].Focus();
        boxes[index].SelectAll();
    }

    private void PisosPopupInput_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.SelectAll();
        }
    }

    /// <summary>
    /// Typed characters can start a cell edit, but not while the flyout is active or the view model
    /// is read-only. The character is consumed only when TryBeginEditFromChar reports that it
    /// started an edit.
    /// </summary>
    private void CircuitosGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (activePisosCircuito is not null)
            return;

        if (Vm is not null && !Vm.CanEdit) return;

        if (DataGridExcelNavigation.TryBeginEditFromChar(CircuitosGrid, e.Text))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Unlike catalog editors, the location editor opens with the caret at the end and nothing
    /// selected, and marks its row as the selected circuit.
    /// </summary>
    private void UbicacionEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            tb.Focus();
            tb.CaretIndex = tb.Text.Length;
            tb.SelectionLength = 0;

            if (tb.DataContext is CircuitoScRowVm row && DataContext is CubicacionScViewModel vm)
            {
                vm.SelectedCircuito = row;
            }
        }
    }

    /// <summary>
    /// Write-back on focus loss, skipped for cancelled edits, rows that are not editable, and rows
    /// with floors.
    /// </summary>
    internal void UbicacionEditor_LostFocus(object sender, RoutedEventArgs e)
    {
        if (TryConsumeEditor(sender, out var tb, out var row) && row!.CanEdit)
        {
            if (!row.TienePisos)
                row.Ubicacion = tb.Text;
        }
    }

    /// <summary>
    /// Keys in the location editor: Alt+P toggles the flyout, Alt+A opens artefactos, F4 or
    /// Alt+Down opens the flyout, Escape cancels, and Enter, Tab and arrows write the text, commit
    /// and move.
    /// </summary>
    private void UbicacionEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not CircuitoScRowVm row) return;

        bool altPressed = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        if (altPressed && (e.SystemKey == Key.P || e.Key == Key.P))
        {
            // The cell edit is committed before the flyout opens or closes, so the flyout starts
            // from the committed row.
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            if (ReferenceEquals(activePisosCircuito, row) && row.PisosPopupOpen)
            {
                ClosePisosFlyout();
            }
            else
            {
                OpenPisosFlyout(row, Vm!.ZonasProyecto);
            }
            e.Handled = true;
            return;
        }

        // If the command cannot run, Alt+A is not handled here and continues to the checks below.
        if (altPressed && (e.SystemKey == Key.A || e.Key == Key.A))
        {
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            var scVm = DataContext as CubicacionScViewModel;
            if (scVm != null && scVm.OpenArtefactosCommand.CanExecute(row))
            {
                scVm.OpenArtefactosCommand.Execute(row);
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.F4 || (altPressed && (e.SystemKey == Key.Down || e.Key == Key.Down)))
        {
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            OpenPisosFlyout(row, Vm!.ZonasProyecto);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // The tag is set before CancelEdit so that the LostFocus that follows skips the
            // write-back.
            tb.Tag = CancelledEditTag;
            CircuitosGrid.CancelEdit(DataGridEditingUnit.Cell);
            e.Handled = true;
            return;
        }

        // Cell and index are captured while the editor still exists; the commits below remove it.
        var cell = FindAncestor<DataGridCell>(tb);
        int rowIndex = CircuitosGrid.Items.IndexOf(row);

        if (e.Key == Key.Enter)
        {
            if (!row.TienePisos && row.CanEdit) row.Ubicacion = tb.Text;
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Shift+Enter moves up; at the first or last row only the commit takes place.
            int targetRow = rowIndex + (((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) ? -1 : 1);
            if (targetRow >= 0 && targetRow < CircuitosGrid.Items.Count)
            {
                if (cell?.Column is not null)
                {
                    DataGridExcelNavigation.FocusCell(CircuitosGrid, targetRow, cell.Column);
                }
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Tab)
        {
            if (!row.TienePisos && row.CanEdit) row.Ubicacion = tb.Text;
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
            
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (cell?.Column is not null)
            {
                // Tab wraps at row ends, while the arrow keys below do not (wrapRows false).
                DataGridExcelNavigation.MoveToColumnOffset(CircuitosGrid, cell.Column, shift ? -1 : 1, wrapRows: true, currentRowItem: row);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            if (!row.TienePisos && row.CanEdit) row.Ubicacion = tb.Text;
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
            int targetRow = rowIndex + (e.Key == Key.Down ? 1 : -1);
            if (targetRow >= 0 && targetRow < CircuitosGrid.Items.Count)
            {
                if (cell?.Column is not null)
                {
                    DataGridExcelNavigation.FocusCell(CircuitosGrid, targetRow, cell.Column);
                }
            }
            e.Handled = true;
            return;
        }

        // Left and Right leave the cell only at a text edge with no modifiers; elsewhere they move
        // the caret as usual.
        if ((e.Key == Key.Left || e.Key == Key.Right) && Keyboard.Modifiers == ModifierKeys.None)
        {
            // A full selection counts as both edges, as in IsAtBoundary.
            bool atStart = tb.CaretIndex == 0 || tb.SelectionLength == tb.Text.Length;
            bool atEnd = tb.CaretIndex == tb.Text.Length || tb.SelectionLength == tb.Text.Length;
            bool goLeft = e.Key == Key.Left && atStart;
            bool goRight = e.Key == Key.Right && atEnd;

            if (goLeft || goRight)
            {
                if (!row.TienePisos && row.CanEdit) row.Ubicacion = tb.Text;
                CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                int step = (e.Key == Key.Right) ? 1 : -1;
                if (cell?.Column is not null)
                {
                    DataGridExcelNavigation.MoveToColumnOffset(CircuitosGrid, cell.Column, step, wrapRows: false, currentRowItem: row);
                }
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Toggles the circuit's availability flag and marks the view model dirty. It returns false,
    /// leaving the key unhandled, when the view model is read-only or no editable row is found. The
    /// row comes from the view model's selection, then the current cell, then the grid's selected
    /// item.
    /// </summary>
    private bool TryToggleCircuitoDisponible()
    {
        if (Vm is not null && !Vm.CanEdit)
            return false;

        var rowItem = (DataContext as CubicacionScViewModel)?.SelectedCircuito
                      ?? CircuitosGrid?.CurrentCell.Item as CircuitoScRowVm
                      ?? CircuitosGrid?.SelectedItem as CircuitoScRowVm;
        if (rowItem != null && rowItem.CanEdit)
        {
            rowItem.ToggleDisponible();
            Vm?.MarkDirty();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Makes sure the grid has an active cell after focus has been elsewhere, and mirrors that
    /// cell's row into SelectedCircuito. An empty grid is left as it is.
    /// </summary>
    internal void EnsureActiveCellSelected()
    {
        if (CircuitosGrid == null || CircuitosGrid.Items.Count == 0)
            return;

        DataGridExcelNavigation.EnsureActiveCell(CircuitosGrid);
        
        if (DataContext is CubicacionScViewModel scVm)
        {
            if (CircuitosGrid.CurrentCell.Item is CircuitoScRowVm row)
            {
                scVm.SelectedCircuito = row;
            }
        }
    }

    /// <summary>
    /// When the selection is empty, or is a single cell other than the new current cell, it is
    /// reset to the current cell alone. Selections of more than one cell are left as they are, so
    /// extended selections survive.
    /// </summary>
    private void CircuitosGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        if (CircuitosGrid.CurrentCell.IsValid)
        {
            if (CircuitosGrid.CurrentCell.Column != null)
            {
                if (CircuitosGrid.SelectedCells.Count == 0 || 
                    (CircuitosGrid.SelectedCells.Count == 1 && !CircuitosGrid.SelectedCells.Contains(CircuitosGrid.CurrentCell)))
                {
                    CircuitosGrid.SelectedCells.Clear();
                    CircuitosGrid.SelectedCells.Add(CircuitosGrid.CurrentCell);
                }
            }
        }

        if (DataContext is CubicacionScViewModel scVm)
        {
            SyncSelectedCircuitoFromGrid(scVm);
        }
    }

    /// <summary>
    /// Mouse handling for the grid: clicks on empty space restore the active cell, clicks on the
    /// number column select the whole row, and other clicks select one cell, with double-click
    /// starting an edit. Clicks that land in an active editor, text box or combo box pass through
    /// unchanged.
    /// </summary>
    private void CircuitosGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (e.OriginalSource is not DependencyObject source)
                return;

            var cell = FindAncestor<DataGridCell>(source);
            var scVm = DataContext as CubicacionScViewModel;
            // A click that hits no cell, such as a header or blank area, keeps keyboard focus in
            // the grid and is swallowed.
            if (cell == null)
            {
                EnsureActiveCellSelected();
                CircuitosGrid.Focus();
                e.Handled = true;
                return;
            }

            if (cell.Column == null || cell.DataContext is not CircuitoScRowVm targetRow)
                return;

            if (cell.IsEditing || source is TextBox || FindAncestor<TextBox>(source) is not null ||
                source is ComboBox || FindAncestor<ComboBox>(source) is not null)
                return;

            // An edit open in another cell is written to its row through CommitCircuitoCellEditor
            // before the grid commits, so its value is not lost when the click moves the current
            // cell.
            if (IsCircuitosGridEditing())
            {
                var focused = Keyboard.FocusedElement as FrameworkElement;
                if (focused != null)
                {
                    var editor = focused as TextBox ?? FindDescendant<TextBox>(focused);
                    ComboBox? parentCombo = FindAncestor<ComboBox>(focused) ?? focused as ComboBox;
                    var editorCell = FindAncestor<DataGridCell>(focused);
                    if (editor != null && editorCell?.Column != null && editorCell.DataContext is CircuitoScRowVm rowCtx)
                    {
                        CommitCircuitoCellEditor(editor, parentCombo, editorCell.Column, rowCtx);
                    }
                }
                CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }

            // The number column acts as a row selector: the click selects every visible cell in
            // the row instead of one cell.
            if (cell.Column == NumeroColumn)
            {
                SelectEntireCircuitoRow(targetRow);
                if (scVm != null)
                {
                    scVm.SelectedCircuito = targetRow;
                }
                e.Handled = true;
                return;
            }

            // Setting the current cell and a single selected cell by hand replaces the grid's
            // default click selection.
            var cellInfo = new DataGridCellInfo(targetRow, cell.Column);
            CircuitosGrid.CurrentCell = cellInfo;
            CircuitosGrid.SelectedCells.Clear();
            CircuitosGrid.SelectedCells.Add(cellInfo);

            if (scVm != null)
            {
                scVm.SelectedCircuito = targetRow;
            }

            // Buttons inside cells return before Handled is set, so their own click still runs.
            if (FindAncestor<System.Windows.Controls.Button>(source) is not null)
                return;

            cell.Focus();
            CircuitosGrid.Focus();

            // Double-click edits only when the column is writable and the view model allows
            // editing and is not in grid read-only mode.
            if (e.ClickCount == 2 && !cell.Column.IsReadOnly && scVm?.CanEdit == true && !scVm.IsGridReadOnly)
            {
                CircuitosGrid.BeginEdit();
            }

            e.Handled = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Selects one cell per visible column and puts the current cell on the number column, which
    /// IsEntireCircuitoRowSelected then treats as a row selection.
    /// </summary>
    private void SelectEntireCircuitoRow(CircuitoScRowVm row)
    {
        CircuitosGrid.SelectedCells.Clear();
        var visibleCols = CircuitosGrid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
        foreach (var col in visibleCols)
        {
            CircuitosGrid.SelectedCells.Add(new DataGridCellInfo(row, col));
        }
        CircuitosGrid.CurrentCell = new DataGridCellInfo(row, NumeroColumn);
        CircuitosGrid.Focus();
    }

    /// <summary>
    /// A row counts as selected when every visible column has a selected cell in it. It also counts
    /// when the current cell is on the number column and at most two columns are missing, with a
    /// minimum of 2: with 10 visible columns, 8 suffice; with 3, 2 are needed.
    /// </summary>
    private bool IsEntireCircuitoRowSelected(CircuitoScRowVm row)
    {
        var visibleCols = CircuitosGrid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
        if (visibleCols.Count == 0) return false;

        int selectedColsCount = CircuitosGrid.SelectedCells
            .Where(c => c.IsValid && c.Item == row)
            .Select(c => c.Column)
            .Distinct()
            .Count();

        if (selectedColsCount < visibleCols.Count)
        {
            return CircuitosGrid.CurrentCell.Column == NumeroColumn && selectedColsCount >= Math.Max(2, visibleCols.Count - 2);
        }

        return true;
    }

    private bool IsNumeroColumnFocused()
    {
        return CircuitosGrid.CurrentCell.IsValid && CircuitosGrid.CurrentCell.Column == NumeroColumn;
    }

    private bool IsUbicacionColumnFocused()
    {
        return CircuitosGrid.CurrentCell.IsValid && CircuitosGrid.CurrentCell.Column == ColUbicacion;
    }

    /// <summary>
    /// Grid-level shortcuts. While a flyout is active only its close and artefactos keys are
    /// handled here, and every other key passes through untouched.
    /// </summary>
    private void CircuitosGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (activePisosCircuito != null)
        {
            if (e.Key == Key.Escape)
            {
                ClosePisosFlyout();
                CircuitosGrid?.Focus();
                e.Handled = true;
                return;
            }

            bool popupAltOnly = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
                                && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.None;

            if (popupAltOnly && (e.SystemKey == Key.P || e.Key == Key.P))
            {
                ClosePisosFlyout();
                CircuitosGrid?.Focus();
                e.Handled = true;
                return;
            }

            if (popupAltOnly && (e.SystemKey == Key.A || e.Key == Key.A))
            {
                var circuitoToRestore = activePisosCircuito;
                var scVmPopup = DataContext as CubicacionScViewModel;
                ClosePisosFlyout();
                if (circuitoToRestore != null && scVmPopup != null && scVmPopup.OpenArtefactosCommand.CanExecute(circuitoToRestore))
                {
                    scVmPopup.OpenArtefactosCommand.Execute(circuitoToRestore);
                }
                e.Handled = true;
                return;
            }
            return;
        }

        // Taken before any commit below changes focus.
        bool isEditing = IsCircuitosGridEditing();

        if (e.Key == Key.Escape)
        {
            // Escape marks the focused text editor as cancelled, except the active catalog editor
            // while its popup is open, where Escape only closes the popup.
            var focused = Keyboard.FocusedElement as FrameworkElement;
            if (focused != null)
            {
                var combo = FindAncestor<ComboBox>(focused);
                if (combo != null)
                    _cancelledFilterCombos.Add(combo);
                else if (focused is TextBox tb && !(CatalogPopup.IsOpen && ReferenceEquals(tb, _activeCatalogEditor)))
                    tb.Tag = CancelledEditTag;
            }
        }

        var scVm = DataContext as CubicacionScViewModel;
        // The view model's selection is matched to the current cell before any command runs, so
        // commands act on the row the user sees.
        SyncSelectedCircuitoFromGrid(scVm);

        bool altOnlyMod = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt
                          && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.None;

        // Alt shortcuts (no Ctrl): each closes the catalog popup and commits an open edit before
        // acting. P toggles the flyout, C opens the catalog drawer, A opens artefactos, and Down
        // on the Ubicacion column opens the flyout.
        if (altOnlyMod)
        {
            if (e.SystemKey == Key.P || e.Key == Key.P)
            {
                if (CatalogPopup.IsOpen)
                    CatalogPopup.IsOpen = false;
                if (isEditing)
                {
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                var selected = ResolveCurrentOrSelectedCircuito();
                if (selected != null && Vm?.CanEdit == true)
                {
                    if (ReferenceEquals(activePisosCircuito, selected) && selected.PisosPopupOpen)
                    {
                        ClosePisosFlyout();
                    }
                    else
                    {
                        OpenPisosFlyout(selected, Vm!.ZonasProyecto);
                    }
                    e.Handled = true;
                    return;
                }
            }

            if (e.SystemKey == Key.C || e.Key == Key.C)
            {
                if (CatalogPopup.IsOpen)
                    CatalogPopup.IsOpen = false;
                if (isEditing)
                {
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                if (scVm != null && scVm.OpenCatalogoCommand.CanExecute(null))
                {
                    scVm.OpenCatalogoCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }

            if (e.SystemKey == Key.A || e.Key == Key.A)
            {
                if (CatalogPopup.IsOpen)
                    CatalogPopup.IsOpen = false;
                if (isEditing)
                {
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                // Artefactos falls back to the first circuit, so Alt+A still opens for an empty
                // selection when rows exist.
                var selected = ResolveCurrentOrSelectedCircuito()
                               ?? scVm?.SelectedCircuito
                               ?? scVm?.Circuitos.FirstOrDefault();
                if (scVm != null && scVm.OpenArtefactosCommand.CanExecute(selected))
                {
                    if (activePisosCircuito != null)
                    {
                        ClosePisosFlyout();
                    }
                    scVm.OpenArtefactosCommand.Execute(selected);
                    // Search focus is queued at Input priority, after the drawer has opened.
                    Dispatcher.BeginInvoke(new Action(FocusArtefactosSearch), System.Windows.Threading.DispatcherPriority.Input);
                    e.Handled = true;
                    return;
                }
            }

            if (e.SystemKey == Key.Down || e.Key == Key.Down)
            {
                if (IsUbicacionColumnFocused())
                {
                    var circuitoAEditar = ResolveCurrentOrSelectedCircuito();
                    if (circuitoAEditar != null && Vm?.CanEdit == true)
                    {
                        OpenPisosFlyout(circuitoAEditar, Vm!.ZonasProyecto);
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        if (!isEditing && e.Key == Key.F4)
        {
            if (IsUbicacionColumnFocused())
            {
                var circuitoAEditar = ResolveCurrentOrSelectedCircuito();
                if (circuitoAEditar != null && Vm?.CanEdit == true)
                {
                    OpenPisosFlyout(circuitoAEditar, Vm!.ZonasProyecto);
                    e.Handled = true;
                    return;
                }
            }
        }

        // Ctrl shortcuts apply only outside cell editing, so text editors keep their usual Ctrl
        // keys. The add keys are numpad plus or OemPlus, and, with Shift, OemSemicolon, OemPlus or
        // OemQuestion; remove is numpad minus or OemMinus without Shift.
        if (!isEditing && scVm != null && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool addKey = e.Key == Key.Add || e.Key == Key.OemPlus
                          || (shift && (e.Key == Key.OemSemicolon || e.Key == Key.OemPlus || e.Key == Key.OemQuestion));
            bool removeKey = !shift && (e.Key == Key.Subtract || e.Key == Key.OemMinus);

            if (addKey && scVm.AddCircuitoCommand.CanExecute(null))
            {
                scVm.AddCircuitoCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (removeKey && scVm.RemoveCircuitoCommand.CanExecute(null))
            {
                scVm.RemoveCircuitoCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Ctrl+D duplicates the circuit when at most one row and one cell are selected. With a
            // vertical fill selection it is left unhandled for other handlers; in every other case
            // it is swallowed.
            if (!shift && e.Key == Key.D)
            {
                if (CircuitosGrid.SelectedItems.Count <= 1 && CircuitosGrid.SelectedCells.Count <= 1 && scVm.DuplicateCircuitoCommand.CanExecute(null))
                {
                    scVm.DuplicateCircuitoCommand.Execute(null);
                    if (scVm.SelectedCircuito != null)
                        FocusCircuitoWithoutRowSelect(scVm.SelectedCircuito);
                    e.Handled = true;
                    return;
                }
                if (!HasVerticalMultiRowFillSelection())
                {
                    e.Handled = true;
                    return;
                }
            }

            if (shift && e.Key == Key.C && scVm.CopyCircuitoCommand.CanExecute(null))
            {
                scVm.CopyCircuitoCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Pasting a whole circuit comes first. The cell paste below runs only when
            // PasteCircuitoCommand cannot execute.
            if (e.Key == Key.V && scVm.PasteCircuitoCommand.CanExecute(null))
            {
                scVm.PasteCircuitoCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (!shift && (e.Key == Key.C || e.Key == Key.X))
            {
                // Ctrl+C or Ctrl+X copies the whole circuit when the number column is focused or
                // the row is fully selected. Otherwise the circuit clipboard is cleared, so a
                // later Ctrl+V pastes cells, and the cell selection is copied as text.
                var row = scVm.SelectedCircuito ?? CircuitosGrid.CurrentCell.Item as CircuitoScRowVm;
                if (row != null && (IsNumeroColumnFocused() || IsEntireCircuitoRowSelected(row)))
                {
                    if (scVm.CopyCircuitoCommand.CanExecute(null))
                    {
                        scVm.SelectedCircuito = row;
                        scVm.CopyCircuitoCommand.Execute(null);
                        e.Handled = true;
                        return;
                    }
                }
                scVm.ClearCircuitoClipboard();
                DataGridExcelNavigation.CopySelectionToClipboard(CircuitosGrid);
                e.Handled = true;
                return;
            }

            if (!shift && e.Key == Key.V)
            {
                try
                {
                    // Clipboard.GetText can throw COMException when another process holds the
                    // clipboard; in that case the key is left unhandled.
                    string text = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Columns flagged by IsNonPasteableColumn are passed in as the filter, and
                        // the view model is told about the edit only when the paste reports
                        // success.
                        if (DataGridExcelNavigation.TryPasteIntoSelection(CircuitosGrid, text, IsNonPasteableColumn))
                        {
                            scVm.NotifyGridCellsEdited();
                            e.Handled = true;
                            return;
                        }
                    }
                }
                catch (COMException)
                {
                }
            }
        }

        // The check runs after routing has finished, so e.Handled reflects whether any later
        // handler consumed Ctrl+D or Ctrl+R; only then is the edit reported.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control 
            && (e.Key == Key.D || e.Key == Key.R))
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Handled && scVm != null)
                    scVm.NotifyGridCellsEdited();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// True when at least two writable cells are selected, the grid has more than one row, the
    /// selection does not cover every row, and some column has selected cells in two or more rows.
    /// Example: SIST selected in rows 3 and 4 of 10 gives true; one cell in each of two columns of
    /// the same row gives false.
    /// </summary>
    private bool HasVerticalMultiRowFillSelection()
    {
        var cells = CircuitosGrid.SelectedCells
            .Where(c => c.IsValid && c.Column != null && !c.Column.IsReadOnly)
            .ToList();
        if (cells.Count < 2 || CircuitosGrid.Items.Count <= 1)
            return false;

        if (cells.Select(c => c.Item).Distinct().ToList().Count >= CircuitosGrid.Items.Count)
            return false;

        return cells.GroupBy(c => c.Column)
            .Any(g => g.Select(c => c.Item).Distinct().Count() >= 2);
    }

    /// <summary>
    /// Focuses the row on its first visible writable column (or the first visible one) and selects
    /// only that cell, so a duplicated row is not shown as a full-row selection.
    /// </summary>
    private void FocusCircuitoWithoutRowSelect(CircuitoScRowVm row)
    {
        CircuitosGrid.SelectedCells.Clear();
        var column = CircuitosGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
                     ?? CircuitosGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
        if (column is null)
            return;

        int rowIndex = CircuitosGrid.Items.IndexOf(row);
        if (rowIndex < 0)
            return;

        DataGridExcelNavigation.FocusCell(CircuitosGrid, rowIndex, column);
        var cell = new DataGridCellInfo(row, column);
        if (!CircuitosGrid.SelectedCells.Contains(cell))
            CircuitosGrid.SelectedCells.Add(cell);
    }

    /// <summary>
    /// Excluded from paste: read-only columns, headers containing ARTEFACT or TMF in any case, and
    /// the number column headed exactly "N°" or "Nº".
    /// </summary>
    private static bool IsNonPasteableColumn(DataGridColumn column)
    {
        if (column.IsReadOnly)
            return true;

        var header = column.Header?.ToString() ?? "";
        return header.Contains("ARTEFACT", StringComparison.OrdinalIgnoreCase)
            || header.Contains("TMF", StringComparison.OrdinalIgnoreCase)
            || header is "N°" or "Nº";
    }

    /// <summary>
    /// Writes SelectedCircuito only when it differs, which avoids raising change notifications on
    /// every key.
    /// </summary>
    private void SyncSelectedCircuitoFromGrid(CubicacionScViewModel? scVm)
    {
        if (scVm == null)
            return;

        var row = CircuitosGrid.CurrentCell.Item as CircuitoScRowVm;
        if (row != null && scVm.SelectedCircuito != row)
        {
            scVm.SelectedCircuito = row;
        }
    }

    /// <summary>
    /// Resolves a working row in this order: the view-model selection, the current cell, the grid's
    /// selected item, the row with the active flyout, then the first row. Each fallback is also
    /// written to SelectedCircuito. Null results only when none of these exists.
    /// </summary>
    internal CircuitoScRowVm? ResolveCurrentOrSelectedCircuito()
    {
        var scVm = DataContext as CubicacionScViewModel ?? Vm;

        if (scVm?.SelectedCircuito is not null)
            return scVm.SelectedCircuito;

        if (CircuitosGrid?.CurrentCell.IsValid == true)
        {
            var current = CircuitosGrid.CurrentCell.Item as CircuitoScRowVm;
            if (current is not null)
            {
                if (scVm is not null)
                    scVm.SelectedCircuito = current;
                return current;
            }
        }

        var selected = CircuitosGrid?.SelectedItem as CircuitoScRowVm;
        if (selected is not null)
        {
            if (scVm is not null)
                scVm.SelectedCircuito = selected;
            return selected;
        }

        if (activePisosCircuito is not null)
        {
            if (scVm is not null)
                scVm.SelectedCircuito = activePisosCircuito;
            return activePisosCircuito;
        }

        if (CircuitosGrid?.Items.Count > 0 && CircuitosGrid.Items[0] is CircuitoScRowVm first)
        {
            if (scVm is not null)
                scVm.SelectedCircuito = first;
            return first;
        }

        return null;
    }

    /// <summary>
    /// Editing means keyboard focus is inside this grid and its cell is in edit mode. Outside a
    /// cell, a focused TextBox or anything inside a ComboBox also counts.
    /// </summary>
    private bool IsCircuitosGridEditing()
    {
        if (Keyboard.FocusedElement is not DependencyObject focus)
            return false;

        if (FindAncestor<DataGrid>(focus) != CircuitosGrid)
            return false;

        var cell = FindAncestor<DataGridCell>(focus);
        if (cell is not null)
            return cell.IsEditing;

        return focus is TextBox || FindAncestor<ComboBox>(focus) is not null;
    }

    /// <summary>
    /// Wires view-model requests and grid events to this view. Several handlers also queue a second
    /// pass at Loaded or Input priority so they act again once layout and focus have settled.
    /// </summary>
    public CubicacionScView(CubicacionScViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.CircuitoAdded += OnCircuitoAdded;
        viewModel.CircuitoRemoving += OnCircuitoRemoving;
        viewModel.RequestRestoreActiveCell += EnsureActiveCellSelected;
        viewModel.RequestClearGridSelection += () =>
        {
            CircuitosGrid?.SelectedCells.Clear();
            if (CircuitosGrid is not null)
                CircuitosGrid.CurrentCell = default;
        };
        // Commits whatever editor has focus into its row before committing the grid, for
        // view-model actions that must see the latest typed value.
        viewModel.RequestCommitGridEdit += () =>
        {
            if (CircuitosGrid is null || !IsCircuitosGridEditing())
                return;

            var focused = Keyboard.FocusedElement as FrameworkElement;
            if (focused != null)
            {
                var editor = focused as TextBox ?? FindDescendant<TextBox>(focused);
                ComboBox? parentCombo = FindAncestor<ComboBox>(focused) ?? focused as ComboBox;
                var cell = FindAncestor<DataGridCell>(focused);
                if (editor != null && cell?.Column != null && cell.DataContext is CircuitoScRowVm row)
                {
                    CommitCircuitoCellEditor(editor, parentCombo, cell.Column, row);
                }
            }
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
        };

        CircuitosGrid.BeginningEdit += OnCircuitosGridBeginningEdit;
        // The selection collapses to the cell being edited, so an earlier multi-cell selection
        // does not stay highlighted during the edit.
        CircuitosGrid.PreparingCellForEdit += (_, e) =>
        {
            CircuitosGrid.SelectedCells.Clear();
            if (e.Row.Item != null && e.Column != null)
            {
                CircuitosGrid.SelectedCells.Add(new DataGridCellInfo(e.Row.Item, e.Column));
            }
        };
        // ScrollChanged is a routed event raised by the grid's inner ScrollViewer, so it is
        // subscribed through AddHandler on the grid.
        CircuitosGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnCircuitosGridScrollChanged));
        CircuitosGrid.LayoutUpdated += OnCircuitosGridLayoutUpdated;
        // Visibility is applied at once and again at Loaded priority, after the pending layout
        // pass.
        CircuitosGrid.SizeChanged += (_, _) => 
        {
            UpdateColumnsVisibility();
            Dispatcher.BeginInvoke(new Action(UpdateColumnsVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        CircuitosGrid.Loaded += (_, _) => 
        { 
            UpdateColumnsVisibility(); 
            Dispatcher.BeginInvoke(new Action(UpdateColumnsVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
            EnsureActiveCellSelected(); 
        };
        DataContextChanged += (_, _) => 
        {
            UpdateColumnsVisibility();
            Dispatcher.BeginInvoke(new Action(UpdateColumnsVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        // Changes to perspective, cuadro, filter or column flags re-apply column visibility and
        // restore an active cell; the drawer flags move focus into or out of the drawers.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CubicacionScViewModel.SelectedCuadro) or
                nameof(CubicacionScViewModel.CircuitosFiltrados) or
                nameof(CubicacionScViewModel.IsPerspectiveGenerales) or
                nameof(CubicacionScViewModel.IsPerspectiveDeptos) or
                nameof(CubicacionScViewModel.ShowColUbicacion) or
                nameof(CubicacionScViewModel.ShowColBandeja))
            {
                UpdateColumnsVisibility();
                Dispatcher.BeginInvoke(new Action(EnsureActiveCellSelected), System.Windows.Threading.DispatcherPriority.Loaded);
                Dispatcher.BeginInvoke(new Action(UpdateColumnsVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            if (e.PropertyName == nameof(CubicacionScViewModel.IsCatalogoDrawerOpen))
            {
                if (viewModel.IsCatalogoDrawerOpen)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        CatalogoDrawerPanel?.FocusNavigation();
                        if (CatalogoDrawerPanel != null)
                        {
                            CatalogoDrawerPanel.ScrollSelectedCategoryIntoView();
                            CatalogoDrawerPanel.ScrollSelectedItemIntoView();
                        }
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(EnsureActiveCellSelected), System.Windows.Threading.DispatcherPriority.Input);
                }
            }

            if (e.PropertyName == nameof(CubicacionScViewModel.IsArtefactosDrawerOpen))
            {
                if (viewModel.IsArtefactosDrawerOpen)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (ArtefactosDrawerPanel != null)
                            ArtefactosDrawerPanel.FocusSearch();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(EnsureActiveCellSelected), System.Windows.Threading.DispatcherPriority.Input);
                }
            }

            // Showing or hiding the second duct changes the PVC band's total width, so the widths
            // are synced after layout.
            if (e.PropertyName is nameof(CubicacionScViewModel.ShowSegundoDucto) or nameof(CubicacionScViewModel.ShowColSegundoDucto))
            {
                UpdateColumnsVisibility();
                Dispatcher.BeginInvoke(new Action(SyncBandColumnWidths), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            if (e.PropertyName == nameof(CubicacionScViewModel.IsAdvancedMode))
            {
                UpdateColumnsVisibility();
                Dispatcher.BeginInvoke(new Action(UpdateColumnsVisibility), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };
    }

    /// <summary>
    /// Control-wide shortcuts. As a Preview handler on the UserControl it runs before the grid's
    /// and editors' Preview handlers, so Alt+C, Alt+A and Alt+D are taken here whenever their
    /// checks pass.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        if (ctrl && shift && e.Key == Key.H)
        {
            var vm = DataContext as CubicacionScViewModel;
            if (vm != null && vm.OpenFamilyBatchReplaceCommand.CanExecute(null))
            {
                vm.OpenFamilyBatchReplaceCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        if (alt && !ctrl && (e.SystemKey == Key.C || e.Key == Key.C))
        {
            var vm = DataContext as CubicacionScViewModel;
            if (vm != null && vm.OpenCatalogoCommand.CanExecute(null))
            {
                vm.OpenCatalogoCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        if (alt && !ctrl && (e.SystemKey == Key.A || e.Key == Key.A))
        {
            var vm = DataContext as CubicacionScViewModel;
            if (vm != null)
            {
                // The view model's selection is preferred here, unlike the grid handler, which
                // resolves from the grid first.
                var selected = vm.SelectedCircuito ?? ResolveCurrentOrSelectedCircuito() ?? vm.Circuitos.FirstOrDefault();
                if (vm.OpenArtefactosCommand.CanExecute(selected))
                {
                    vm.OpenArtefactosCommand.Execute(selected);
                    Dispatcher.BeginInvoke(new Action(FocusArtefactosSearch), System.Windows.Threading.DispatcherPriority.Input);
                    e.Handled = true;
                    return;
                }
            }
        }

        if (alt && !ctrl && (e.SystemKey == Key.D || e.Key == Key.D))
        {
            if (TryToggleCircuitoDisponible())
            {
                e.Handled = true;
                return;
            }
        }

        // Escape closes things in a fixed order: the catalog drawer, then the artefactos drawer
        // (leaving quantity mode first if it is active), then a non-empty search filter. Only the
        // first applicable step runs.
        if (e.Key == Key.Escape)
        {
            if (DataContext is CubicacionScViewModel vmCatalog && vmCatalog.IsCatalogoDrawerOpen)
            {
                vmCatalog.CatalogoDrawer.IsOpen = false;
                EnsureActiveCellSelected();
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            var vmArt = DataContext as CubicacionScViewModel;
            if (vmArt != null && vmArt.IsArtefactosDrawerOpen)
            {
                if (vmArt.ArtefactosDrawer.IsQuantityMode)
                {
                    vmArt.ArtefactosDrawer.CancelQuantity();
                }
                else
                {
                    vmArt.ArtefactosDrawer.IsOpen = false;
                    EnsureActiveCellSelected();
                }
                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            var vmFilter = DataContext as CubicacionScViewModel;
            if (vmFilter != null && vmFilter.HasSearchText)
            {
                if (vmFilter.ClearSearchCommand.CanExecute(null))
                {
                    vmFilter.ClearSearchCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }
        }

        // Ctrl plus with the catalog drawer open focuses its new-item entry instead of adding a
        // circuit. Adding commits an open edit first, while removing cancels it.
        if (ctrl && !alt)
        {
            var vm = DataContext as CubicacionScViewModel;
            if (vm != null)
            {
                bool add = e.Key == Key.Add || e.Key == Key.OemPlus
                           || (shift && (e.Key == Key.OemSemicolon || e.Key == Key.OemPlus || e.Key == Key.OemQuestion));
                bool remove = !shift && (e.Key == Key.Subtract || e.Key == Key.OemMinus);

                if (add && vm.IsCatalogoDrawerOpen)
                {
                    CatalogoDrawerPanel?.FocusNewItem();
                    e.Handled = true;
                    return;
                }

                if (add && vm.AddCircuitoCommand.CanExecute(null))
                {
                    if (IsCircuitosGridEditing())
                    {
                        CircuitosGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                        CircuitosGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    }
                    vm.AddCircuitoCommand.Execute(null);
                    e.Handled = true;
                    return;
                }

                if (remove && vm.RemoveCircuitoCommand.CanExecute(null))
                {
                    if (IsCircuitosGridEditing())
                    {
                        CircuitosGrid.CancelEdit();
                    }
                    vm.RemoveCircuitoCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The edit is queued at ContextIdle priority, below Loaded and Input, so pending layout and
    /// input work runs before the new row is looked up.
    /// </summary>
    private void OnCircuitoAdded(string circuitoId)
    {
        Dispatcher.BeginInvoke(new Action(() => BeginEditNewCircuito(circuitoId)),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Any edit is cancelled, and the selection and current cell referring to the row are cleared,
    /// before the view model removes it.
    /// </summary>
    private void OnCircuitoRemoving(CircuitoScRowVm row)
    {
        CircuitosGrid.CancelEdit();
        if (CircuitosGrid.SelectedCells.Any(c => c.Item == row))
        {
            CircuitosGrid.SelectedCells.Clear();
        }
        if (CircuitosGrid.CurrentCell.Item == row)
        {
            CircuitosGrid.CurrentCell = default;
        }
    }

    /// <summary>
    /// Scrolls to the new row, forces layout so its cell exists, then makes it current and starts
    /// editing in the first visible writable column. If no row or column is found, nothing happens.
    /// </summary>
    private void BeginEditNewCircuito(string circuitoId)
    {
        var row = CircuitosGrid.Items.OfType<CircuitoScRowVm>()
            .FirstOrDefault(r => r.Id == circuitoId);
        if (row is null) return;

        var column = CircuitosGrid.Columns
            .FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly)
             ?? CircuitosGrid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
        if (column is null) return;

        CircuitosGrid.ScrollIntoView(row, column);
        CircuitosGrid.UpdateLayout();

        if (DataContext is CubicacionScViewModel vm)
        {
            vm.SelectedCircuito = row;
        }

        CircuitosGrid.CurrentCell = new DataGridCellInfo(row, column);
        CircuitosGrid.SelectedCells.Clear();
        CircuitosGrid.SelectedCells.Add(CircuitosGrid.CurrentCell);
        CircuitosGrid.Focus();
        Keyboard.Focus(CircuitosGrid);
        CircuitosGrid.BeginEdit();
    }

    /// <summary>
    /// Edits are refused when there is no view model, the grid is read-only, or the view model
    /// cannot edit; this also covers BeginEdit calls made from code.
    /// </summary>
    private void OnCircuitosGridBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (Vm is null || Vm.IsGridReadOnly || !Vm.CanEdit)
            e.Cancel = true;
    }

    /// <summary>
    /// The button's context menu opens on a left click. Its DataContext is set here because a
    /// ContextMenu sits outside the control's visual tree and does not inherit it.
    /// </summary>
    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.DataContext = DataContext;
            button.ContextMenu.IsOpen = true;
        }
    }

    // -----------------------------------------------------------------
    // Sidebar de tableros: manejadores de eventos
    // -----------------------------------------------------------------

    private void SidebarToggle_Click(object sender, RoutedEventArgs e)
    {
        // Flips the sidebar state and re-applies layout and visibility.
        _isSidebarCollapsed = !_isSidebarCollapsed;
        ApplySidebarCollapseState();
    }

    private void TablerosListCollapsed_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the collapsed list always expands.
        _isSidebarCollapsed = false;
        ApplySidebarCollapseState();
    }

    private void ApplySidebarCollapseState()
    {
        if (_isSidebarCollapsed)
        {
            // Only widths above 60 are saved, so a collapsed 48 px width is never saved as the
            // expanded size.
            if (TablerosColumn.Width.Value > 60)
                _savedSidebarWidth = TablerosColumn.Width;
            TablerosColumn.MinWidth = 48;
            TablerosColumn.MaxWidth = 48;
            TablerosColumn.Width = new GridLength(48);
            
            SidebarSplitter.Visibility = Visibility.Collapsed;
            SidebarMuecaIcon.Text = "▸";
            SidebarMuecaButton.ToolTip = "Expandir panel de tableros";

            TablerosHeaderExpanded.Visibility = Visibility.Collapsed;
            TablerosHeaderCollapsed.Visibility = Visibility.Visible;
            TablerosListExpanded.Visibility = Visibility.Collapsed;
            TablerosListCollapsed.Visibility = Visibility.Visible;
        }
        else
        {
            TablerosColumn.MinWidth = 130;
            TablerosColumn.MaxWidth = 320;
            // Expansion restores the saved width when it is at least 130 px, otherwise it uses
            // 185; the default saved value of 170 is restored as is.
            TablerosColumn.Width = _savedSidebarWidth.Value >= 130 ? _savedSidebarWidth : new GridLength(185);
            
            SidebarSplitter.Visibility = Visibility.Visible;
            SidebarMuecaIcon.Text = "◂";
            SidebarMuecaButton.ToolTip = "Colapsar panel de tableros";

            TablerosHeaderExpanded.Visibility = Visibility.Visible;
            TablerosHeaderCollapsed.Visibility = Visibility.Collapsed;
            TablerosListExpanded.Visibility = Visibility.Visible;
            TablerosListCollapsed.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Double-clicking a board item starts inline renaming unless the view model is read-only.
    /// </summary>
    private void TableroItem_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm is not null && !Vm.CanEdit)
            return;

        if (sender is ListBoxItem item)
        {
            var vm = item.DataContext as CuadroScRowVm;
            if (vm != null)
                vm.IsEditing = true;
        }
    }

    private void TableroEdit_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not null && !Vm.CanEdit)
            return;

        if (sender is FrameworkElement fe)
        {
            var vm = fe.DataContext as CuadroScRowVm;
            if (vm != null)
                vm.IsEditing = true;
        }
    }

    /// <summary>
    /// The rename box takes focus with its name selected as soon as it becomes visible.
    /// </summary>
    private void TableroNombre_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox tb && tb.IsVisible)
        {
            tb.Focus();
            tb.SelectAll();
        }
    }

    /// <summary>
    /// Losing focus ends renaming; whether the text is saved then depends on the binding's update
    /// trigger.
    /// </summary>
    private void TableroNombre_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
        {
            var vm = tb.DataContext as CuadroScRowVm;
            if (vm != null)
                vm.IsEditing = false;
        }
    }

    private void TableroNombre_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        if (tb.DataContext is not CuadroScRowVm vm)
            return;

        if (e.Key == Key.Enter)
        {
            // Enter pushes the text to the bound source before ending the edit; Escape reloads it
            // from the source, discarding the typed name.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            vm.IsEditing = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            vm.IsEditing = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Thin wrapper so callers in this class and elsewhere use VisualTreeHelperSafe's ancestor
    /// search.
    /// </summary>
    internal static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        return VisualTreeHelperSafe.FindAncestor<T>(start);
    }

    /// <summary>
    /// Depth-first pre-order search: returns the first match found in a child before its later
    /// siblings; a null root gives null.
    /// </summary>
    internal static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null) return null;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                return match;

            var nested = FindDescendant<T>(child);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Appends every match in depth-first visual order and keeps descending below matches, so
    /// nested matches are included.
    /// </summary>
    internal static void CollectDescendants<T>(DependencyObject root, List<T> results) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                results.Add(match);

            CollectDescendants(child, results);
        }
    }

    private void OnCircuitosGridScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The header band follows the grid's horizontal scroll offset, so its titles stay above
        // their columns.
        if (e.HorizontalChange != 0 && BandScrollViewer != null)
        {
            BandScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        // Changes to viewport or extent width can resize star columns, so the band widths are
        // recalculated.
        if (e.ViewportWidthChange != 0 || e.ExtentWidthChange != 0)
        {
            SyncBandColumnWidths();
        }
    }

    /// <summary>
    /// Sizes each header-band column to the summed ActualWidth of the grid columns beneath it;
    /// hidden grid columns count as 0. Example: L. BAND 60 px, L. PVC 60 px and L. PVC2 hidden give
    /// a 120 px MEDIDAS ENTRADA band.
    /// </summary>
    private void SyncBandColumnWidths()
    {
        if (CircuitosGrid == null || BandGrid == null || BandColNumero == null)
            return;

        BandColNumero.Width = new GridLength(GetColWidth(NumeroColumn), GridUnitType.Pixel);
        BandColSist.Width = new GridLength(GetColWidth(ColSist), GridUnitType.Pixel);
        BandColAlim.Width = new GridLength(GetColWidth(ColAlim), GridUnitType.Pixel);
        BandColUbicacion.Width = new GridLength(GetColWidth(ColUbicacion), GridUnitType.Pixel);

        double wMedidasEntrada = GetColWidth(ColLBand) + GetColWidth(ColLPvc) + GetColWidth(ColLPvc2);
        BandColMedidasEntrada.Width = new GridLength(wMedidasEntrada, GridUnitType.Pixel);

        double wBand = GetColWidth(ColCondBand) + GetColWidth(ColSeccBand) + GetColWidth(ColTotBand);
        BandColTramoBandeja.Width = new GridLength(wBand, GridUnitType.Pixel);

        double wPvc = GetColWidth(ColTipoPvc) + GetColWidth(ColDuctoPvc) + GetColWidth(ColTotalDucto) + GetColWidth(ColTipoPvc2) + GetColWidth(ColDuctoPvc2) + GetColWidth(ColTotalDucto2) + GetColWidth(ColCondPvc) + GetColWidth(ColSeccPvc) + GetColWidth(ColTotPvc);
        BandColTramoPvc.Width = new GridLength(wPvc, GridUnitType.Pixel);

        // The Montaje and Cajas bands are held at zero width and have no grid columns summed into
        // them.
        BandColMontaje.Width = new GridLength(0, GridUnitType.Pixel);
        BandColCajas.Width = new GridLength(0, GridUnitType.Pixel);

        double wTmf = GetColWidth(ColTmfCant) + GetColWidth(ColTmfMed);
        BandColTmf.Width = new GridLength(wTmf, GridUnitType.Pixel);

        BandColArtefactos.Width = new GridLength(GetColWidth(ColArtefactos), GridUnitType.Pixel);
    }

    /// <summary>
    /// LayoutUpdated fires often, so band widths are synced only when a width signature changes by
    /// more than 0.5 px.
    /// </summary>
    private void OnCircuitosGridLayoutUpdated(object? sender, EventArgs e)
    {
        if (CircuitosGrid == null || BandGrid == null) return;

        double currentWidth = 0;
        int starCount = 0;
        foreach (var col in CircuitosGrid.Columns)
        {
            if (col.Visibility == Visibility.Visible)
            {
                // Each visible column's width is weighted by its position among the visible
                // columns (1, 2, 3, ...). Widths 50 and 100 give 50×1 + 100×2 = 250, and swapping
                // them gives 200, so a width moving between columns also registers as a change.
                currentWidth += col.ActualWidth * (starCount + 1);
                starCount++;
            }
        }

        if (Math.Abs(currentWidth - _lastTotalGridWidth) > 0.5)
        {
            _lastTotalGridWidth = currentWidth;
            SyncBandColumnWidths();
        }
    }

    /// <summary>
    /// Hidden or missing columns count as zero width, which keeps the band sums in step with what
    /// is visible.
    /// </summary>
    internal static double GetColWidth(DataGridColumn? col)
    {
        if (col == null || col.Visibility != Visibility.Visible) return 0;
        return col.ActualWidth;
    }

    /// <summary>
    /// Applies perspective-driven visibility and a fixed column order, then resizes the band. With
    /// no view model the general perspective is assumed.
    /// </summary>
    private void UpdateColumnsVisibility()
    {
        if (CircuitosGrid == null) return;

        var vm = Vm;
        bool isGenerales = vm == null || vm.IsPerspectiveGenerales;

        // Outside the general perspective the location, tray and TMF columns are hidden, together
        // with their band borders.
        var uniformVis = isGenerales ? Visibility.Visible : Visibility.Collapsed;
        
        if (ColUbicacion != null) ColUbicacion.Visibility = uniformVis;
        if (ColLBand != null) ColLBand.Visibility = uniformVis;
        if (ColCondBand != null) ColCondBand.Visibility = uniformVis;
        if (ColSeccBand != null) ColSeccBand.Visibility = uniformVis;
        if (ColTotBand != null) ColTotBand.Visibility = uniformVis;
        
        if (ColTmfCant != null) ColTmfCant.Visibility = uniformVis;
        if (ColTmfMed != null) ColTmfMed.Visibility = uniformVis;

        if (ColTipoPvc != null) ColTipoPvc.Visibility = Visibility.Visible;
        if (ColDuctoPvc != null) ColDuctoPvc.Visibility = Visibility.Visible;
        if (ColTotalDucto != null) ColTotalDucto.Visibility = Visibility.Visible;
        if (ColCondPvc != null) ColCondPvc.Visibility = Visibility.Visible;
        if (ColSeccPvc != null) ColSeccPvc.Visibility = Visibility.Visible;
        if (ColTotPvc != null) ColTotPvc.Visibility = Visibility.Visible;
        if (ColArtefactos != null) ColArtefactos.Visibility = Visibility.Visible;

        // The second duct columns follow ShowSegundoDucto alone, whatever the perspective.
        var segundoDuctoVis = (vm != null && vm.ShowSegundoDucto) ? Visibility.Visible : Visibility.Collapsed;
        if (ColLPvc2 != null) ColLPvc2.Visibility = segundoDuctoVis;
        if (ColTipoPvc2 != null) ColTipoPvc2.Visibility = segundoDuctoVis;
        if (ColDuctoPvc2 != null) ColDuctoPvc2.Visibility = segundoDuctoVis;
        if (ColTotalDucto2 != null) ColTotalDucto2.Visibility = segundoDuctoVis;

        var allCols = new DataGridColumn[] {
            NumeroColumn, ColSist, ColAlim, ColUbicacion,
            ColLBand, ColLPvc, ColLPvc2, ColCondBand, ColSeccBand, ColTotBand,
            ColTipoPvc, ColDuctoPvc, ColTotalDucto, ColTipoPvc2, ColDuctoPvc2, ColTotalDucto2,
            ColCondPvc, ColSeccPvc, ColTotPvc, ColTmfCant, ColTmfMed, ColArtefactos
        };

        // DisplayIndex is reassigned in array order on every call, so any column reordering done
        // in the grid UI is reset; null entries are skipped but keep their slot in the numbering.
        for (int i = 0; i < allCols.Length; i++)
        {
            if (allCols[i] != null)
                allCols[i].DisplayIndex = i;
        }

        if (BandBorderUbicacion != null)
            BandBorderUbicacion.Visibility = uniformVis;

        if (BandBorderTramoBandeja != null)
            BandBorderTramoBandeja.Visibility = uniformVis;

        if (BandBorderTmf != null)
            BandBorderTmf.Visibility = uniformVis;

        if (BandBorderTramoPvc != null)
            BandBorderTramoPvc.Visibility = Visibility.Visible;

        // When the tray length column is hidden, the remaining entry band covers only PVC lengths,
        // so its label changes to match.
        if (BandLabelMedidasEntrada != null)
            BandLabelMedidasEntrada.Text = isGenerales ? "MEDIDAS ENTRADA" : "L. PVC";

        SyncBandColumnWidths();
    }

    /// <summary>
    /// Also used as a queued callback after the artefactos drawer opens; it does nothing when the
    /// panel is absent.
    /// </summary>
    public void FocusArtefactosSearch()
    {
        if (ArtefactosDrawerPanel != null)
            ArtefactosDrawerPanel.FocusSearch();
    }
}
