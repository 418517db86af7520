/*
 * Edits a working copy of the user's preferences that the view binds to directly, and writes it to
 * the preferences store only through Persist, which TrySave and ApplyChanges call; the constructor
 * and Cancel reload it from the store. Pending changes are found by comparing the JSON of the
 * draft, after shortcut edits are folded in, with a snapshot taken at load or at the last save.
 * Keyboard shortcuts live as rows rebuilt from the catalog registry whenever the draft is
 * replaced, and their edits reach the draft only when BuildPreferencesToSave writes them as
 * overrides. Changes to local user accounts go through the auth service, are skipped without the
 * app-settings permission, and reload the user list after each success. At most one shortcut row
 * is in capture at a time, tracked by capturingRow.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using MileTo.Infrastructure;
using MileTo.Wpf.Auth;
using MileTo.Wpf.DesignSystem;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Infrastructure.Diagnostics;
using MileTo.Wpf.Infrastructure.Security;

namespace MileTo.Wpf.Features.Preferences;

/// <summary>
/// Página de Preferencias. Edita un borrador de <see cref="UserPreferences"/> (la vista enlaza a
/// <see cref="Draft"/>) que solo se escribe en el almacén al aplicar o guardar; cancelar vuelve a
/// leer lo guardado. Incluye la administración de usuarios locales (<see cref="IAuthService"/>),
/// el editor de atajos de teclado y la sección de actualizaciones.
/// </summary>
public sealed class PreferencesViewModel : ViewModelBase
{
    /// <summary>
    /// Source of the draft on load and cancel, and target of every save.
    /// </summary>
    private readonly IUserPreferencesStore store;
    private readonly IAuthService auth;
    private readonly IPermissionService permissions;
    /// <summary>
    /// One row per registry definition, rebuilt by RebuildShortcutRows each time the draft is
    /// replaced; edited gestures stay here until BuildPreferencesToSave copies them into Draft.
    /// </summary>
    private readonly List<KeyboardShortcutPreferenceRowVm> allShortcuts = [];
    /// <summary>
    /// JSON of the preferences as last loaded or saved; HasPendingChanges compares against this
    /// text.
    /// </summary>
    private string savedSnapshot = "";
    private PreferencesSection selectedSection = PreferencesSection.Identity;
    private ShortcutCategoryItemVm? selectedShortcutCategory;
    /// <summary>
    /// Row waiting for a key press, or null when no capture is active; BeginShortcutCapture cancels
    /// any previous one first.
    /// </summary>
    private KeyboardShortcutPreferenceRowVm? capturingRow;
    private AuthUserSummary? selectedUser;
    private string statusMessage = "";
    private string newUserEmail = "";
    private string newUserDisplayName = "";
    private string newUserPin = "";
    private UserRole newUserRole = UserRole.Estimator;

    public PreferencesViewModel(WpfAppHost host)
    {
        store = host.UserPreferencesStore;
        auth = host.Auth;
        permissions = host.Permissions;
        // Updates saves its own auto-check setting; BuildPreferencesToSave copies that value into
        // the draft so a save does not overwrite it.
        Updates = new UpdatesViewModel(
            host.UpdateService,
            () => WpfDialogService.Confirm("Instalar actualización", "La aplicación se cerrará para instalar la nueva versión. ¿Continuar?"),
            () => host.Session.IsDirty,
            store);

        NavSections =
        [
            new() { Section = PreferencesSection.Identity, Title = "Identidad", Description = "Membrete y firma profesional de las ofertas", ShortcutCue = "Ctrl+1" },
            new() { Section = PreferencesSection.General, Title = "General", Description = "Carpetas, autoguardado y valores por defecto", ShortcutCue = "Ctrl+2" },
            new() { Section = PreferencesSection.Theme, Title = "Apariencia", Description = "Tema y movimiento", ShortcutCue = "Ctrl+3" },
            new() { Section = PreferencesSection.Updates, Title = "Actualizaciones", Description = "Versión instalada y nuevas versiones", ShortcutCue = "Ctrl+4" },
            new() { Section = PreferencesSection.Diagnostics, Title = "Diagnóstico", Description = "Registros y recuperación", ShortcutCue = "Ctrl+5" },
            new() { Section = PreferencesSection.Users, Title = "Usuarios", Description = "Cuentas locales de este equipo", ShortcutCue = "Ctrl+6" },
            new() { Section = PreferencesSection.Shortcuts, Title = "Atajos", Description = "Atajos de teclado por módulo", ShortcutCue = "Ctrl+7" },
        ];

        // Una categoría por ámbito del registro de atajos, en el orden del registro.
        foreach (var scope in KeyboardShortcutCatalogRegistry.All.Select(d => d.Scope).Distinct(StringComparer.Ordinal))
        {
            // Categories must exist before LoadDraft runs, because RebuildShortcutRows fills each
            // category's Count.
            ShortcutCategories.Add(new ShortcutCategoryItemVm
            {
                Id = scope,
                Title = KeyboardShortcutCatalogRegistry.GetScopeLabel(scope),
                Icon = KeyboardShortcutCatalogRegistry.GetScopeIcon(scope),
            });
        }

        // LoadDraft sanitizes, rebuilds the shortcut rows and takes the saved snapshot; selecting
        // the first category afterwards fills VisibleShortcuts.
        LoadDraft(store.Load());
        SelectedShortcutCategory = ShortcutCategories.FirstOrDefault();
        // Not awaited; LoadUsersAsync catches its own exceptions and reports them in
        // StatusMessage.
        _ = LoadUsersAsync();
    }

    // ── Navegación ───────────────────────────────────────────────────────────

    public IReadOnlyList<PreferencesNavItemVm> NavSections { get; }

    public PreferencesSection SelectedSection
    {
        get => selectedSection;
        set => SetProperty(ref selectedSection, value);
    }

    public UpdatesViewModel Updates { get; }

    /// <summary>Borrador editable; la vista enlaza sus campos directamente.</summary>
    public UserPreferences Draft { get; private set; } = new();

    public string StatusMessage
    {
        get => statusMessage;
        // Status text is only set from inside this class.
        private set => SetProperty(ref statusMessage, value);
    }

    /// <summary>
    /// Compara el borrador (con los atajos editados) contra lo último leído o guardado.
    /// </summary>
    public bool HasPendingChanges => Snapshot(BuildPreferencesToSave()) != savedSnapshot;

    // ── Campos asignados desde los diálogos de la vista ──────────────────────

    public string DefaultProjectFolder
    {
        // These wrappers read straight from Draft; the setter stores null as an empty string and
        // raises change only for its own property.
        get => Draft.DefaultProjectFolder;
        set { Draft.DefaultProjectFolder = value ?? ""; OnPropertyChanged(); }
    }

    public string PriceBankDatabasePath
    {
        get => Draft.PriceBankDatabasePath;
        set { Draft.PriceBankDatabasePath = value ?? ""; OnPropertyChanged(); }
    }

    public string LogoPath
    {
        get => Draft.LetterheadLogoPath;
        set { Draft.LetterheadLogoPath = value ?? ""; OnPropertyChanged(); }
    }

    public string ProfessionalSignatureImagePath
    {
        get => Draft.ProfessionalSignatureImagePath;
        set { Draft.ProfessionalSignatureImagePath = value ?? ""; OnPropertyChanged(); }
    }

    /// <summary>
    /// A null result means the path is acceptable; otherwise it is the message shown to the user.
    /// </summary>
    public string? ValidateLogoPath(string path) => LetterheadApplicator.ValidateImagePath(path);

    public string? ValidateSignaturePath(string path) => LetterheadApplicator.ValidateImagePath(path);

    // ── Guardar / aplicar / cancelar ─────────────────────────────────────────

    /// <summary>
    /// Valida las imágenes del membrete y guarda. Devuelve false si algo impidió guardar.
    /// </summary>
    public bool TrySave()
    {
        // With ??, the signature is only checked when the logo passes, so only the first error is
        // reported.
        var error = ValidateLogoPath(Draft.LetterheadLogoPath) ?? ValidateSignaturePath(Draft.ProfessionalSignatureImagePath);
        if (error is not null)
        {
            StatusMessage = "No se guardó: " + error;
            return false;
        }

        // Persist reports its own failure in StatusMessage and a dialog, so nothing more is set
        // here.
        if (!Persist())
            return false;
        StatusMessage = "Preferencias guardadas.";
        return true;
    }

    /// <summary>Escribe el borrador y aplica sus efectos (tema, atajos) sin salir de la página.</summary>
    public void ApplyChanges()
    {
        // On failure the error message set by Persist stays.
        if (Persist())
            StatusMessage = "Cambios aplicados.";
    }

    /// <summary>Descarta el borrador y vuelve a lo guardado.</summary>
    public void Cancel()
    {
        // Capture is ended before reloading, since LoadDraft discards the current rows and a
        // capturing row would otherwise be left behind.
        CancelShortcutCapture();
        LoadDraft(store.Load());
        StatusMessage = "Cambios descartados.";
    }

    /// <summary>
    /// Restablece las preferencias editables a los valores de fábrica (queda pendiente de guardar).
    /// Se conservan el historial (recientes, último usuario) y el estado del tour.
    /// </summary>
    public void RestoreDefaults(Func<bool> confirm)
    {
        // The caller supplies the confirmation; a false answer leaves the draft untouched.
        if (!confirm())
            return;

        CancelShortcutCapture();
        // History and tour fields are taken from the current draft, not from the store, so unsaved
        // values there carry over.
        var current = Draft;
        var defaults = new UserPreferences
        {
            RecentFiles = current.RecentFiles,
            PinnedRecentFiles = current.PinnedRecentFiles,
            RecentProjectsInitialized = current.RecentProjectsInitialized,
            LastUserEmail = current.LastUserEmail,
            OnboardingCompleted = current.OnboardingCompleted,
            OnboardingVersion = current.OnboardingVersion,
        };
        // savedSnapshot is not updated, so HasPendingChanges reports the difference from what is
        // stored until the user saves.
        SetDraft(defaults);
        // Rows are reset explicitly so every gesture shows its catalog default whatever overrides
        // the new draft holds.
        foreach (var row in allShortcuts)
            row.ResetToDefault();
        StatusMessage = "Valores de fábrica restablecidos. Guarde para conservarlos.";
    }

    private bool Persist()
    {
        try
        {
            // Ends any capture so no row stays in capture state once the draft is written.
            CancelShortcutCapture();
            var prefs = BuildPreferencesToSave();
            store.Save(prefs);
            // Taking the snapshot from what was just written makes HasPendingChanges false right
            // after a successful save.
            savedSnapshot = Snapshot(prefs);
            // Theme and shortcut effects are applied only after Save returns; if Save throws,
            // neither is touched.
            ThemeManager.SetDarkMode(prefs.DarkMode);
            // Clears the shell's shortcut cache so the newly saved overrides are used on the next
            // key routing.
            ShellShortcutRouting.InvalidateCache();
            return true;
        }
        catch (Exception ex)
        {
            // Logs the failure, shows it in the page status and in an error dialog, and returns
            // false so callers skip their success messages.
            AppLog.Error("Preferences", "Falló guardar preferencias", ex);
            StatusMessage = OperationFailureMessages.ToUserMessage(ex);
            WpfDialogService.Error("Preferencias", StatusMessage);
            return false;
        }
    }

    /// <summary>
    /// El borrador más los atajos editados; la casilla de actualizaciones automáticas la guarda
    /// su propia sección al momento, así que se toma de allí para no pisarla.
    /// </summary>
    private UserPreferences BuildPreferencesToSave()
    {
        // Mutates Draft in place, so even reading HasPendingChanges writes the update setting and
        // shortcut overrides into the draft.
        Draft.AutoCheckUpdatesOnStartup = Updates.AutoCheckUpdatesOnStartup;
        // Only configurable rows are written; a customized row stores its gesture and any other
        // row passes null.
        foreach (var row in allShortcuts.Where(r => r.IsConfigurable))
            KeyboardShortcutPreferences.SetOverride(Draft, row.ActionId, row.IsCustomized ? row.EffectiveGesture : null);
        return Draft;
    }

    private void LoadDraft(UserPreferences prefs)
    {
        // Sanitizing before SetDraft means the rows are built from the cleaned overrides.
        KeyboardShortcutPreferences.Sanitize(prefs);
        SetDraft(prefs);
        // The snapshot goes through BuildPreferencesToSave so it holds the same folded-in values
        // HasPendingChanges will compare, and a freshly loaded page reports no changes.
        savedSnapshot = Snapshot(BuildPreferencesToSave());
    }

    private void SetDraft(UserPreferences prefs)
    {
        // Draft must be assigned first because RebuildShortcutRows reads overrides from it.
        Draft = prefs;
        RebuildShortcutRows();
        // Todos los campos enlazados dependen del borrador.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Two preference sets count as equal when their serialized JSON text is identical.
    /// </summary>
    private static string Snapshot(UserPreferences prefs) => JsonSerializer.Serialize(prefs);

    // ── Diagnóstico ──────────────────────────────────────────────────────────

    /// <summary>Carpeta de los registros diarios que escribe el logger de la aplicación.</summary>
    public string LogsFolder => WpfAppHost.Logger is FileAppLogger fileLogger
        ? fileLogger.LogDirectory
        : Path.Combine(ProductPaths.GetLocalAppDataRoot(), "Logs");

    /// <summary>
    /// Path comes from the autosave service.
    /// </summary>
    public string RecoveryFolder => AutoSaveService.GetAutoSaveRecoveryDir();

    public void OpenLogsFolder() => OpenFolder(LogsFolder);

    public void OpenRecoveryFolder() => OpenFolder(RecoveryFolder);

    private void OpenFolder(string folder)
    {
        // An open failure is shown in the status text instead of being thrown.
        if (!SafeProcessLauncher.TryOpenFolder(folder, out var error))
            StatusMessage = $"No se pudo abrir {folder}: {error}";
    }

    // ── Usuarios ─────────────────────────────────────────────────────────────

    public ObservableCollection<AuthUserSummary> Users { get; } = [];

    /// <summary>
    /// Every value of the enum is offered.
    /// </summary>
    public IReadOnlyList<UserRole> RoleOptions { get; } = Enum.GetValues<UserRole>();

    /// <summary>Solo quien administra la configuración del equipo gestiona sus cuentas.</summary>
    public bool CanManageUsers => permissions.CanManageAppSettings;

    public AuthUserSummary? SelectedUser
    {
        get => selectedUser;
        set => SetProperty(ref selectedUser, value);
    }

    public string NewUserEmail { get => newUserEmail; set => SetProperty(ref newUserEmail, value ?? ""); }
    public string NewUserDisplayName { get => newUserDisplayName; set => SetProperty(ref newUserDisplayName, value ?? ""); }
    public string NewUserPin { get => newUserPin; set => SetProperty(ref newUserPin, value ?? ""); }
    public UserRole NewUserRole { get => newUserRole; set => SetProperty(ref newUserRole, value); }

    public async Task LoadUsersAsync()
    {
        try
        {
            var users = await auth.GetUsersAsync();
            var selectedId = SelectedUser?.Id;
            // The collection is cleared and refilled in place so existing bindings stay attached.
            Users.Clear();
            foreach (var user in users)
                Users.Add(user);
            SelectedUser = Users.FirstOrDefault(u => u.Id == selectedId);
        }
        catch (Exception ex)
        {
            AppLog.Error("Preferences", "Falló cargar usuarios", ex);
            StatusMessage = OperationFailureMessages.ToUserMessage(ex);
        }
    }

    public async Task CreateUserAsync()
    {
        // Without the permission the call returns silently; the same check guards every account
        // change below.
        if (!CanManageUsers)
            return;
        // Inputs are trimmed and the current session's email is passed as the acting user.
        var result = await auth.CreateUserAsync(NewUserEmail.Trim(), NewUserPin.Trim(), NewUserDisplayName.Trim(), NewUserRole, SessionManager.UserEmail);
        // The success message uses the trimmed email before the fields are cleared, and the fields
        // are cleared only on success.
        if (await ReportAsync(result, $"Usuario {NewUserEmail.Trim()} creado."))
        {
            NewUserEmail = "";
            NewUserDisplayName = "";
            NewUserPin = "";
        }
    }

    public async Task ToggleUserActiveAsync(AuthUserSummary user)
    {
        if (!CanManageUsers)
            return;
        var result = await auth.SetUserActiveAsync(user.Id, !user.IsActive, SessionManager.UserEmail);
        // The message follows the state before the change: an active user yields the deactivated
        // message.
        await ReportAsync(result, user.IsActive ? $"Cuenta de {user.DisplayName} desactivada." : $"Cuenta de {user.DisplayName} activada.");
    }

    public async Task ChangeUserRoleAsync(AuthUserSummary user, UserRole role)
    {
        if (!CanManageUsers)
            return;
        var result = await auth.SetUserRoleAsync(user.Id, role, SessionManager.UserEmail);
        await ReportAsync(result, $"Rol de {user.DisplayName}: {role}.");
    }

    public async Task ResetUserPinAsync(AuthUserSummary user, string newPin)
    {
        if (!CanManageUsers)
            return;
        var result = await auth.ResetUserPinAsync(user.Id, newPin, SessionManager.UserEmail);
        await ReportAsync(result, $"PIN de {user.DisplayName} restablecido.");
    }

    public async Task UnlockUserAsync(AuthUserSummary user)
    {
        if (!CanManageUsers)
            return;
        var result = await auth.UnlockUserAsync(user.Id, SessionManager.UserEmail);
        await ReportAsync(result, $"Cuenta de {user.DisplayName} desbloqueada.");
    }

    /// <summary>
    /// Known errors map to fixed messages and any other error to a generic one; on success the user
    /// list is reloaded so the grid shows the new state.
    /// </summary>
    private async Task<bool> ReportAsync(Result<AuthUserSummary, AuthAdminError> result, string successMessage)
    {
        if (!result.IsSuccess)
        {
            StatusMessage = result.Error switch
            {
                AuthAdminError.InvalidInput => "Datos incompletos o no válidos.",
                AuthAdminError.WeakPin => "El PIN es demasiado débil.",
                AuthAdminError.EmailAlreadyExists => "Ya existe una cuenta con ese correo.",
                AuthAdminError.UserNotFound => "La cuenta ya no existe.",
                AuthAdminError.CannotDeactivateSelf => "No puede desactivar su propia cuenta.",
                _ => "No se pudo completar la operación.",
            };
            return false;
        }

        StatusMessage = successMessage;
        await LoadUsersAsync();
        return true;
    }

    // ── Atajos de teclado ────────────────────────────────────────────────────

    public ObservableCollection<ShortcutCategoryItemVm> ShortcutCategories { get; } = [];

    /// <summary>Filas de la categoría seleccionada.</summary>
    public ObservableCollection<KeyboardShortcutPreferenceRowVm> VisibleShortcuts { get; } = [];

    public ShortcutCategoryItemVm? SelectedShortcutCategory
    {
        get => selectedShortcutCategory;
        set
        {
            // The old category loses its highlight before the new one gets it, then the visible
            // rows are refilled for the new category.
            if (selectedShortcutCategory is not null)
                selectedShortcutCategory.IsSelected = false;
            if (!SetProperty(ref selectedShortcutCategory, value))
                return;
            if (value is not null)
                value.IsSelected = true;
            RefreshVisibleShortcuts();
        }
    }

    public void BeginShortcutCapture(KeyboardShortcutPreferenceRowVm row)
    {
        // Non-configurable rows never enter capture.
        if (!row.IsConfigurable)
            return;
        CancelShortcutCapture();
        capturingRow = row;
        row.IsCapturing = true;
    }

    /// <summary>
    /// Con una fila en captura, toma la tecla pulsada como su nuevo atajo (Esc cancela). Un atajo
    /// ya usado por otra acción del mismo ámbito, o por una global, no se asigna.
    /// </summary>
    public bool HandleShortcutCaptureKey(KeyEventArgs e)
    {
        // Returning false lets the key be handled normally when no row is capturing.
        if (capturingRow is null)
            return false;

        // While capturing, every key is marked handled so it does not also trigger an existing
        // shortcut.
        e.Handled = true;
        // With Alt held, WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            CancelShortcutCapture();
            return true;
        }

        // When no gesture is produced, capture stays active and the key is swallowed.
        if (!WpfKeyboardShortcutExtensions.TryCapture(e, out var gesture) || gesture is null)
            return true;

        var row = capturingRow;
        KeyboardShortcutGesture.TryParse(gesture, out var parsed);
        // A conflict needs the same effective gesture and either the same scope or either row in
        // the shell scope; a row in "itemizado" thus conflicts with a shell row, but not with a
        // row of a different non-shell scope.
        var conflict = allShortcuts.FirstOrDefault(other =>
            !ReferenceEquals(other, row)
            && (other.Scope == row.Scope || other.Scope == ShellShortcutCatalog.Scope || row.Scope == ShellShortcutCatalog.Scope)
            && KeyboardShortcutGesture.TryParse(other.EffectiveGesture, out var otherGesture)
            && otherGesture is not null && otherGesture.Equals(parsed));
        // On conflict capture ends and the row keeps its previous gesture.
        if (conflict is not null)
        {
            row.IsCapturing = false;
            capturingRow = null;
            StatusMessage = $"{parsed?.ToDisplayString() ?? gesture} ya está asignado a «{conflict.Label}» ({conflict.ScopeLabel}).";
            return true;
        }

        // Only the row changes here; the draft gets the override when BuildPreferencesToSave runs.
        row.EffectiveGesture = gesture;
        row.IsCapturing = false;
        capturingRow = null;
        StatusMessage = $"«{row.Label}»: {row.GestureDisplay}. Guarde para conservarlo.";
        return true;
    }

    public void ResetShortcut(KeyboardShortcutPreferenceRowVm row)
    {
        // Resets affect only the rows and reach the store on the next save.
        row.ResetToDefault();
    }

    public void ResetCurrentCategoryShortcuts()
    {
        if (SelectedShortcutCategory is null)
            return;
        foreach (var row in allShortcuts.Where(r => r.Scope == SelectedShortcutCategory.Id))
            row.ResetToDefault();
    }

    public void ResetAllShortcuts()
    {
        foreach (var row in allShortcuts)
            row.ResetToDefault();
    }

    public void ResetAllShellShortcuts()
    {
        // Resets the shell scope and the "itemizado" scope together.
        foreach (var row in allShortcuts.Where(r => r.Scope is ShellShortcutCatalog.Scope or "itemizado"))
            row.ResetToDefault();
    }

    private void CancelShortcutCapture()
    {
        // Calling this with no active capture is harmless.
        if (capturingRow is not null)
            capturingRow.IsCapturing = false;
        capturingRow = null;
    }

    private void RebuildShortcutRows()
    {
        // Old row objects are dropped, which is why callers end any capture first.
        allShortcuts.Clear();
        foreach (var def in KeyboardShortcutCatalogRegistry.All)
        {
            var row = new KeyboardShortcutPreferenceRowVm(
                def.Id,
                def.Scope,
                KeyboardShortcutCatalogRegistry.GetScopeLabel(def.Scope),
                KeyboardShortcutCatalogRegistry.GetScopeIcon(def.Scope),
                def.Label,
                def.Description ?? "",
                def.DefaultGesture,
                def.IsConfigurable);
            // Configurable rows show the draft's effective gesture; the others always show their
            // catalog default.
            row.EffectiveGesture = def.IsConfigurable ? KeyboardShortcutPreferences.GetEffective(def.Id, Draft) : def.DefaultGesture;
            allShortcuts.Add(row);
        }

        // Each category's Count is the number of rows in its scope.
        foreach (var category in ShortcutCategories)
            category.Count = allShortcuts.Count(r => r.Scope == category.Id);
        RefreshVisibleShortcuts();
    }

    private void RefreshVisibleShortcuts()
    {
        VisibleShortcuts.Clear();
        // With no category selected the visible list stays empty.
        if (selectedShortcutCategory is null)
            return;
        foreach (var row in allShortcuts.Where(r => r.Scope == selectedShortcutCategory.Id))
            VisibleShortcuts.Add(row);
    }
}
