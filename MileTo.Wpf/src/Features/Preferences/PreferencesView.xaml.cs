/*
 * Routes clicks, context-menu items and key presses on the preferences screen to the
 * PreferencesViewModel held in DataContext, and each handler does nothing when DataContext is some
 * other object. File and folder pickers, validation errors and confirmation prompts are shown
 * here; only their results reach view model properties or methods. User-account actions find their
 * target in one of three places: a button's CommandParameter, the grid row under a context menu,
 * or SelectedUser. The two keyboard handlers first offer every key to the view model's shortcut
 * capture and act on a key only when capture declines it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Preferences;

public partial class PreferencesView : UserControl
{
    public PreferencesView()
    {
        // InitializeComponent loads the companion XAML, and the Click handlers below are wired to
        // their elements only once it has run.
        InitializeComponent();
    }

    public PreferencesView(WpfAppHost host)
        : this()
    {
    }

    /// <summary>
    /// Save, Apply and Cancel pass straight to the view model, which decides what happens to
    /// pending edits; Ctrl+S, Ctrl+Enter and Escape in OnPreviewKeyDown call the same three
    /// methods.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.TrySave();
        }
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.ApplyChanges();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.Cancel();
        }
    }

    private void OnRestoreDefaultsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // RestoreDefaults is given a confirmation callback rather than an answer, so the dialog
        // appears only if the view model invokes it; the trailing true is the same destructive
        // flag passed by name in the shortcut-reset handlers.
        vm.RestoreDefaults(() => WpfDialogService.Confirm(
            "Restaurar predeterminados",
            "Se restablecerán todas las preferencias a los valores de fábrica.\n¿Continuar?",
            true));
    }

    private void OnBrowseProjectFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Seleccionar carpeta predeterminada de proyectos"
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as acceptance;
        // cancelling leaves DefaultProjectFolder as it was.
        if (dialog.ShowDialog() == true)
        {
            vm.DefaultProjectFolder = dialog.FolderName;
        }
    }

    private void OnClearProjectFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            // Clearing stores an empty string rather than null; the price bank path, logo and
            // signature clear handlers follow the same convention.
            vm.DefaultProjectFolder = "";
        }
    }

    private void OnBrowsePriceBankDatabaseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // CheckFileExists makes the dialog refuse names that do not exist, so the chosen path
        // pointed at an existing file when it was picked; the first filter entry is the one shown
        // by default.
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar base de datos del banco de precios",
            Filter = "SQLite (*.db)|*.db|Todos los archivos|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == true)
        {
            vm.PriceBankDatabasePath = dialog.FileName;
        }
    }

    private void OnClearPriceBankDatabaseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.PriceBankDatabasePath = "";
        }
    }

    private void OnOpenLogsFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // Opening the folder is left to the view model, so this handler only guards the
        // DataContext type.
        vm.OpenLogsFolder();
    }

    private void OnOpenRecoveryFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        vm.OpenRecoveryFolder();
    }

    private void OnBrowseLogoClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar logo de membrete",
            Filter = "Logo PNG/JPG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Validation runs before assignment; a non-null return is the message shown to the user,
        // and on any error LogoPath keeps its previous value.
        var imageValidationError = vm.ValidateLogoPath(dialog.FileName);
        if (imageValidationError is not null)
        {
            WpfDialogService.Error("Logo no válido", imageValidationError);
            return;
        }

        vm.LogoPath = dialog.FileName;
    }

    private void OnClearLogoClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.LogoPath = "";
        }
    }

    private void OnBrowseSignatureClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar imagen de firma",
            Filter = "Firma PNG/JPG (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|Todos los archivos|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Same flow as the logo picker but through the signature validator, so an invalid image
        // never replaces ProfessionalSignatureImagePath.
        var imageValidationError = vm.ValidateSignaturePath(dialog.FileName);
        if (imageValidationError is not null)
        {
            WpfDialogService.Error("Firma no válida", imageValidationError);
            return;
        }

        vm.ProfessionalSignatureImagePath = dialog.FileName;
    }

    private void OnClearSignatureClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreferencesViewModel vm)
        {
            vm.ProfessionalSignatureImagePath = "";
        }
    }

    private async void OnCreateUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // The confirmation runs before anything is awaited, so declining skips CreateUserAsync
        // entirely.
        if (!WpfDialogService.Confirm("Crear usuario", "Se creará una nueva cuenta local para este equipo. ¿Deseas continuar?"))
        {
            return;
        }

        await vm.CreateUserAsync();
    }

    private async void OnToggleUserActiveClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // The user comes from the button's CommandParameter; the property pattern returns early
        // for a sender that is not a Button or a parameter that is null or of another type.
        if (sender is not Button { CommandParameter: AuthUserSummary user })
        {
            return;
        }

        // The label names the action about to happen: an active user is about to be deactivated.
        // IsActive is also passed as the destructive flag, so only deactivation is shown as
        // destructive.
        var nextStateLabel = user.IsActive ? "desactivar" : "activar";
        if (!WpfDialogService.Confirm(
                "Estado de usuario",
                $"Se va a {nextStateLabel} la cuenta de {user.DisplayName} ({user.Email}). ¿Continuar?",
                user.IsActive))
        {
            return;
        }

        await vm.ToggleUserActiveAsync(user);
    }

    private async void OnRotateUserRoleClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (sender is not Button { CommandParameter: AuthUserSummary user })
        {
            return;
        }

        // Roles cycle Viewer → Estimator → Admin → Viewer; any role outside the first two, Admin
        // included, goes to Viewer. The same mapping is repeated in the context-menu and F2
        // handlers and must stay in sync.
        var nextRole = user.Role switch
        {
            UserRole.Viewer => UserRole.Estimator,
            UserRole.Estimator => UserRole.Admin,
            _ => UserRole.Viewer
        };

        // The dialog shows both the current and the next role, computed above, before anything is
        // changed.
        if (!WpfDialogService.Confirm(
                "Cambiar rol",
                $"Se cambiará el rol de {user.DisplayName} ({user.Email}) desde {user.Role} a {nextRole}. ¿Continuar?",
                true))
        {
            return;
        }

        await vm.ChangeUserRoleAsync(user, nextRole);
    }

    private async void OnResetUserPinClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (sender is not Button { CommandParameter: AuthUserSummary user })
        {
            return;
        }

        var newPin = WpfDialogService.PromptText(
            "Reset PIN",
            $"Nuevo PIN para {user.DisplayName} ({user.Email})");

        // A cancelled prompt or one holding only whitespace aborts before the confirmation;
        // otherwise the PIN is trimmed, so " 1234 " is sent as "1234".
        if (string.IsNullOrWhiteSpace(newPin))
        {
            return;
        }

        if (!WpfDialogService.Confirm(
                "Reset PIN",
                $"Se restablecerá el PIN de {user.DisplayName} ({user.Email}). ¿Confirmas la operación?",
                true))
        {
            return;
        }

        await vm.ResetUserPinAsync(user, newPin.Trim());
    }

    private async void OnUnlockUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (sender is not Button { CommandParameter: AuthUserSummary user })
        {
            return;
        }

        if (!WpfDialogService.Confirm(
                "Desbloquear cuenta",
                $"Se desbloqueará la cuenta de {user.DisplayName} ({user.Email}) y se reiniciarán intentos fallidos. ¿Continuar?",
                true))
        {
            return;
        }

        await vm.UnlockUserAsync(user);
    }

    private AuthUserSummary? GetContextUser(object sender)
    {
        // When a context menu was opened on a DataGridRow, that row's item is the target even if
        // it is not the selected row; a row whose Item is not an AuthUserSummary yields null
        // rather than the fallback.
        if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu cm && cm.PlacementTarget is DataGridRow row)
        {
            return row.Item as AuthUserSummary;
        }

        // Any other sender falls back to SelectedUser, which may itself be null, and every caller
        // returns early in that case.
        return (DataContext as PreferencesViewModel)?.SelectedUser;
    }

    private async void OnContextToggleUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var user = GetContextUser(sender);
        if (user is null)
        {
            return;
        }

        // Unlike the button handler, toggling from the context menu calls the view model without a
        // confirmation dialog.
        await vm.ToggleUserActiveAsync(user);
    }

    private async void OnContextRotateRoleClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var user = GetContextUser(sender);
        if (user is null)
        {
            return;
        }

        var nextRole = user.Role switch
        {
            UserRole.Viewer => UserRole.Estimator,
            UserRole.Estimator => UserRole.Admin,
            _ => UserRole.Viewer
        };

        // The role is rotated immediately here; the button handler is the path that asks first.
        await vm.ChangeUserRoleAsync(user, nextRole);
    }

    private async void OnContextResetPinClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var user = GetContextUser(sender);
        if (user is null)
        {
            return;
        }

        var newPin = WpfDialogService.PromptText(
            "Reset PIN",
            $"Nuevo PIN para {user.DisplayName} ({user.Email})");

        if (string.IsNullOrWhiteSpace(newPin))
        {
            return;
        }

        // After the prompt the PIN goes straight to the view model, trimmed, with no second
        // confirmation.
        await vm.ResetUserPinAsync(user, newPin.Trim());
    }

    private async void OnContextUnlockUserClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        var user = GetContextUser(sender);
        if (user is null)
        {
            return;
        }

        // Unlocking keeps its confirmation on both the button path and the context-menu path.
        if (!WpfDialogService.Confirm(
                "Desbloquear cuenta",
                $"Se desbloqueará la cuenta de {user.DisplayName} ({user.Email}) y se reiniciarán intentos fallidos. ¿Continuar?",
                true))
        {
            return;
        }

        await vm.UnlockUserAsync(user);
    }

    private async void OnUsersGridPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Shortcut capture gets the key first; when it takes the key, F2 and Ctrl+U are not acted
        // on here.
        if (DataContext is PreferencesViewModel cap && cap.HandleShortcutCaptureKey(e))
        {
            return;
        }

        if (DataContext is not PreferencesViewModel vm || vm.SelectedUser is null)
        {
            return;
        }

        // Modifiers must equal None exactly, so Shift+F2 or Ctrl+F2 does nothing here.
        if (e.Key == System.Windows.Input.Key.F2 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            // Handled is set before the await because routing continues once the handler yields;
            // set afterwards, it would be too late to stop the key reaching other elements.
            e.Handled = true;
            var user = vm.SelectedUser;
            // F2 rotates the selected user's role at once, with no confirmation dialog.
            var nextRole = user.Role switch
            {
                UserRole.Viewer => UserRole.Estimator,
                UserRole.Estimator => UserRole.Admin,
                _ => UserRole.Viewer
            };
            await vm.ChangeUserRoleAsync(user, nextRole);
            return;
        }

        if (e.Key == System.Windows.Input.Key.U &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            // Ctrl+U unlocks the selected user without a confirmation dialog; Handled is again set
            // before the await.
            await vm.UnlockUserAsync(vm.SelectedUser);
        }
    }

    /// <summary>Inside <c>PreferencesView</c> — intercept Ctrl+S / Ctrl+Enter before the shell’s global bindings.</summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // While a shortcut is being recorded, the view model can claim the key here, so Ctrl+S,
        // digits or Escape are recorded instead of saving or navigating.
        if (vm.HandleShortcutCaptureKey(e))
        {
            return;
        }

        // The comparison is an exact equality, so Ctrl+Shift+S or Ctrl+Alt+Enter skips this block
        // entirely.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            if (e.Key == System.Windows.Input.Key.S)
            {
                // Without pending changes, Ctrl+S stays unhandled, so the key keeps routing to the
                // shell's own bindings.
                if (vm.HasPendingChanges)
                {
                    vm.TrySave();
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (vm.HasPendingChanges)
                {
                    vm.ApplyChanges();
                    e.Handled = true;
                }

                return;
            }

            if (e.Key >= System.Windows.Input.Key.D1 && e.Key <= System.Windows.Input.Key.D7)
            {
                // Key.D1 to Key.D7 are consecutive enum values, so subtracting D1 gives a
                // zero-based index: Ctrl+3 gives 2 and selects the third NavSections entry.
                var i = (int)e.Key - (int)System.Windows.Input.Key.D1;
                // The bounds check covers a list shorter than seven entries; a digit past the end
                // is left unhandled.
                if (i >= 0 && i < vm.NavSections.Count)
                {
                    vm.SelectedSection = vm.NavSections[i].Section;
                    e.Handled = true;
                }

                return;
            }

            if (e.Key >= System.Windows.Input.Key.NumPad1 && e.Key <= System.Windows.Input.Key.NumPad7)
            {
                // Same mapping for the numeric keypad: Ctrl+NumPad1 gives index 0.
                var i = (int)e.Key - (int)System.Windows.Input.Key.NumPad1;
                if (i >= 0 && i < vm.NavSections.Count)
                {
                    vm.SelectedSection = vm.NavSections[i].Section;
                    e.Handled = true;
                }

                return;
            }

            // Any other Ctrl combination is left for other handlers, and Ctrl+Escape never reaches
            // the cancel branch below.
            return;
        }

        // Escape with nothing pending is not marked handled, so it still reaches other handlers.
        if (e.Key == System.Windows.Input.Key.Escape && vm.HasPendingChanges)
        {
            vm.Cancel();
            e.Handled = true;
        }
    }

    private void OnChangeShortcutClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // Shortcut rows travel in the button's Tag rather than its CommandParameter.
        if (sender is not Button { Tag: KeyboardShortcutPreferenceRowVm row })
        {
            return;
        }

        vm.BeginShortcutCapture(row);
    }

    private void OnResetShortcutClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (sender is not Button { Tag: KeyboardShortcutPreferenceRowVm row })
        {
            return;
        }

        vm.ResetShortcut(row);
    }

    private void OnSelectShortcutCategoryClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // Matching on FrameworkElement lets any element whose Tag holds a category act as a
        // selector, not only buttons.
        if (sender is not FrameworkElement { Tag: ShortcutCategoryItemVm category })
        {
            return;
        }

        vm.SelectedShortcutCategory = category;
    }

    private void OnResetCurrentCategoryShortcutsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        // When no category is selected, the prompt falls back to a generic name, and the reset
        // call still goes through after confirmation.
        var name = vm.SelectedShortcutCategory?.Title ?? "esta pestaña";
        if (!WpfDialogService.Confirm(
                "Restaurar atajos",
                $"¿Restaurar los atajos de «{name}» a sus valores predeterminados?",
                destructive: true))
        {
            return;
        }

        vm.ResetCurrentCategoryShortcuts();
    }

    private void OnResetAllShortcutsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (!WpfDialogService.Confirm(
                "Restaurar atajos",
                "¿Restaurar TODOS los atajos de teclado del sistema a los valores predeterminados de fábrica?",
                destructive: true))
        {
            return;
        }

        // This reset covers every shortcut; the shell-only and current-category handlers narrow
        // the scope.
        vm.ResetAllShortcuts();
    }

    private void OnResetAllShellShortcutsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PreferencesViewModel vm)
        {
            return;
        }

        if (!WpfDialogService.Confirm(
                "Restaurar atajos",
                "¿Restaurar los atajos de shell / itemizado a los valores predeterminados?",
                destructive: true))
        {
            return;
        }

        vm.ResetAllShellShortcuts();
    }
}
