/*
 * Code-behind for the offer export view: on load it asks its ExportViewModel for a PDF preview
 * when needed, it starts a guided tour on click, and it maps keyboard shortcuts onto the view
 * model's step, delivery, save and refresh commands. The load and key handlers read the view model
 * from DataContext and do nothing if it is not an ExportViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Export;

public partial class ExportView : UserControl
{
    public ExportView()
    {
        InitializeComponent();
        // Loaded can fire more than once, for example when the control is re-attached to the
        // visual tree, so OnLoaded checks the preview state before rendering again.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Rendering starts only when no page exists yet, no live update is running and the view model
    /// allows previewing, which avoids a duplicate or competing render.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ExportViewModel vm && !vm.PdfPreview.HasPage && !vm.IsLivePreviewUpdating && vm.CanPreviewOffer)
        {
            await vm.PreviewOfferAsync();
        }
    }

    private void OnStartTourClicked(object sender, RoutedEventArgs e)
    {
        MileTo.Wpf.Controls.Tour.TourEngine.StartTour(this, MileTo.Wpf.Controls.Tour.TourCatalog.OfertaCierreTour);
    }

    private void OnUserControlKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not ExportViewModel vm)
        {
            return;
        }

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so without
        // this step Alt+Left and Alt+Right would never match below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Ctrl shortcuts to step
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Ctrl+1, Ctrl+2 and Ctrl+3 jump to the configure, preview and export steps. Only
            // plain Ctrl matches, so Ctrl+Shift combinations are ignored.
            if (key == Key.D1 || key == Key.NumPad1)
            {
                if (vm.GoToConfigureStepCommand.CanExecute(null))
                {
                    vm.GoToConfigureStepCommand.Execute(null);
                    // The key is marked handled only when a command actually runs, so a disabled
                    // shortcut still bubbles up.
                    e.Handled = true;
                }
            }
            else if (key == Key.D2 || key == Key.NumPad2)
            {
                if (vm.GoToPreviewStepCommand.CanExecute(null))
                {
                    vm.GoToPreviewStepCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (key == Key.D3 || key == Key.NumPad3)
            {
                if (vm.GoToExportStepCommand.CanExecute(null))
                {
                    vm.GoToExportStepCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (key == Key.E)
            {
                if (vm.DeliverPackageCommand.CanExecute(null))
                {
                    vm.DeliverPackageCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (key == Key.S)
            {
                if (vm.SaveOfferSettingsCommand.CanExecute(null))
                {
                    vm.SaveOfferSettingsCommand.Execute(null);
                    e.Handled = true;
                }
            }
            // Every Ctrl combination stops here, so Ctrl+F5 never reaches the refresh branch.
            return;
        }

        // Alt+Right: next step
        if (key == Key.Right && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            // Example: from Configure with preview available, Alt+Right goes to Preview; from any
            // other step it tries Export.
            if (vm.GoToPreviewStepCommand.CanExecute(null) && vm.CurrentStep == OfferWizardStep.Configure)
            {
                vm.GoToPreviewStepCommand.Execute(null);
            }
            else if (vm.GoToExportStepCommand.CanExecute(null))
            {
                vm.GoToExportStepCommand.Execute(null);
            }
            // The keystroke is consumed even when neither command could run.
            e.Handled = true;
            return;
        }

        // Alt+Left: previous step
        if (key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            // This mirrors Alt+Right: from Export it steps back to Preview, and otherwise it falls
            // back to Configure.
            if (vm.CurrentStep == OfferWizardStep.Export && vm.GoToPreviewStepCommand.CanExecute(null))
            {
                vm.GoToPreviewStepCommand.Execute(null);
            }
            else if (vm.GoToConfigureStepCommand.CanExecute(null))
            {
                vm.GoToConfigureStepCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        // F5: refresh
        if (e.Key == Key.F5 && vm.RefreshCommand.CanExecute(null))
        {
            // Refresh runs only when its command allows it; otherwise F5 stays unhandled.
            vm.RefreshCommand.Execute(null);
            e.Handled = true;
        }
    }
}
