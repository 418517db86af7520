/*
 * A WPF wizard window that collects an install folder and a project folder, then simulates
 * installation with timed progress steps before it does the real work. The constructor pre-fills
 * both paths and the version labels. The browse handlers let the user change the paths, and the
 * install folder also refreshes the free-space label. OnInstallClick creates the project folder,
 * plays the progress animation, saves the project folder to the preferences store, and runs the
 * optional certificate, file-association and shortcut actions. Every failure in these actions is
 * swallowed, so the finished panel always appears.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Installer;

/// <summary>
/// Boutique Zero-Chrome Installation Wizard showcase window.
/// </summary>
public partial class InstallerWizardWindow : Window
{
    /// <summary>
    /// Optional. When null, OnInstallClick builds a new UserPreferencesStore at install time
    /// instead.
    /// </summary>
    private readonly IUserPreferencesStore? preferencesStore;
    private readonly string appVersion;

    public InstallerWizardWindow(IUserPreferencesStore? preferencesStore = null)
    {
        InitializeComponent();

        this.preferencesStore = preferencesStore;

        // Resolve version
        var asmVersion = Assembly.GetExecutingAssembly().GetName().Version;
        this.appVersion = asmVersion != null ? $"v{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}" : ProductVersionInfo.ProductVersionLabel;

        this.TxtHeaderVersion.Text = this.appVersion;
        this.TxtComponentVersion.Text = this.appVersion;
        this.TxtStampVersion.Text = "Edición Oficial de Despliegue " + this.appVersion;
        this.TxtProgressTitle.Text = "Instalando Tormetor Cost® Electrical " + this.appVersion;

        // Default paths boutique
        string envProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string defaultInstallPath = Path.Combine(envProgramFiles, "MileTo");
        string defaultProjectPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Presupuestos Electricos");

        // Si se ejecuta como instalador actualizador de Velopack, respetar paths
        if (Program.IsVelopackInstall())
        {
            // This runs only when Program.IsVelopackInstall reports true. The parent of the
            // executable's folder becomes the install path. For example, C:\Apps\X\current\app.exe
            // gives C:\Apps\X.
            string? exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(exeDir))
            {
                // GetDirectoryName returns null for a root such as C:\, so the executable's own
                // folder is kept in that case.
                defaultInstallPath = Path.GetDirectoryName(exeDir) ?? exeDir;
            }
        }

        this.TxtAppPath.Text = defaultInstallPath;
        this.TxtProjectPath.Text = defaultProjectPath;
        // The label is filled once here. Afterwards only OnBrowseAppPathClick refreshes it.
        this.UpdateDiskSpaceLabel(this.TxtAppPath.Text);
    }

    /// <summary>
    /// Reads free space on the drive at the root of targetPath. A path with no root, a drive that
    /// isn't ready, or any exception falls through to the fixed fallback text below.
    /// </summary>
    private void UpdateDiskSpaceLabel(string targetPath)
    {
        try
        {
            string? root = Path.GetPathRoot(targetPath);
            if (!string.IsNullOrEmpty(root))
            {
                var driveInfo = new DriveInfo(root);
                if (driveInfo.IsReady)
                {
                    // Bytes are divided by 1024³. For example, 53,687,091,200 bytes shows as
                    // "50.0".
                    double availGB = driveInfo.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
                    this.TxtDiskSpace.Text = $"Espacio en disco: 245 MB necesarios / {availGB:F1} GB disponibles en ({driveInfo.Name})";
                    return;
                }
            }
        }
        catch
        {
            // ignore
        }

        this.TxtDiskSpace.Text = "Espacio en disco: 245 MB necesarios / Más de 100 GB disponibles";
    }

    #region Window Controls

    private void OnTitlebarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException unless the left button is down, hence the
        // check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        this.WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// Back has no earlier page to return to and simply closes the wizard, the same as the close
    /// button.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void OnBrowseAppPathClick(object sender, RoutedEventArgs e)
    {
        // Starts in the current text if that folder exists, otherwise in Program Files.
        var dialog = new OpenFolderDialog
        {
            Title = "Seleccione la carpeta de instalación de MileTo",
            InitialDirectory = Directory.Exists(this.TxtAppPath.Text) ? this.TxtAppPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };

        if (dialog.ShowDialog(this) == true)
        {
            this.TxtAppPath.Text = dialog.FolderName;
            // Only the install path drives the disk-space label. The project folder does not
            // update it.
            this.UpdateDiskSpaceLabel(dialog.FolderName);
        }
    }

    private void OnBrowseProjectPathClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Seleccione la carpeta predeterminada para guardar presupuestos (.qce)",
            InitialDirectory = Directory.Exists(this.TxtProjectPath.Text) ? this.TxtProjectPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        if (dialog.ShowDialog(this) == true)
        {
            this.TxtProjectPath.Text = dialog.FolderName;
        }
    }

    #endregion

    #region Installation Sequence

    /// <summary>
    /// The method is async void because it is an event handler. The awaited delays keep the UI
    /// responsive while the progress bar advances.
    /// </summary>
    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        // 1. Mostrar capa de progreso boutique dark overlay
        this.ProgressOverlay.Visibility = Visibility.Visible;

        // The text is trimmed before use. An empty value skips folder creation, but it is still
        // saved to preferences below. A failed CreateDirectory is ignored.
        string selectedProjFolder = this.TxtProjectPath.Text.Trim();
        if (!string.IsNullOrEmpty(selectedProjFolder) && !Directory.Exists(selectedProjFolder))
        {
            try
            {
                Directory.CreateDirectory(selectedProjFolder);
            }
            catch
            {
                // ignore
            }
        }

        // --- Pasos de progreso de instalación ---
        var steps = new[]
        {
            (p: 15, status: "Desempaquetando librerías y ensamblados...", detail: "MileTo.Wpf.dll"),
            (p: 35, status: "Configurando motor de base de datos SQLite...", detail: "e_sqlite3.dll"),
            (p: 55, status: "Inicializando Banco Canónico de Precios...", detail: "canonical_database.db"),
            (p: 75, status: "Registrando Certificado Authenticode en TrustedPublisher...", detail: "CertificateTrustRegistrar.Register()"),
            (p: 90, status: "Configurando directorio de proyectos en preferences.json...", detail: "preferences.json"),
            (p: 100, status: "Creando acceso directo y finalizando instalación...", detail: "MileTo.lnk"),
        };

        // These steps only update the overlay and perform no work. Six steps at 350 ms each take
        // about 2.1 s before the real actions start.
        foreach (var step in steps)
        {
            this.InstallProgressBar.Value = step.p;
            this.TxtProgressPercent.Text = $"{step.p}%";
            this.TxtProgressStatus.Text = step.status;
            this.TxtProgressDetail.Text = step.detail;

            await Task.Delay(350);
        }

        // Configurar carpeta de presupuestos
        try
        {
            // Load, modify and Save keep whatever other settings Load returned, changing only
            // DefaultProjectFolder.
            var store = preferencesStore ?? new UserPreferencesStore();
            var prefs = store.Load();
            prefs.DefaultProjectFolder = selectedProjFolder;
            store.Save(prefs);
        }
        catch (Exception)
        {
            // ignore
        }

        // Registrar certificado, extensión y acceso directo
        if (this.ChkCertTrust.IsChecked == true)
        {
            try
            {
                // Each optional action runs only when its checkbox is checked. Each has its own
                // try/catch, so one failure doesn't stop the later actions.
                Infrastructure.CertificateTrustRegistrar.EnsureTrusted();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        if (this.ChkAssociateQce.IsChecked == true)
        {
            try
            {
                Infrastructure.ShellRegistration.Register();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        if (this.ChkDesktopShortcut.IsChecked == true)
        {
            // No try/catch is needed here because CreateDesktopShortcut catches its own
            // exceptions.
            this.CreateDesktopShortcut();
        }

        // --- Actualizar Pantalla Finalizada ---
        this.TxtSummaryProj.Text = "• Directorio de presupuestos configurado en: " + selectedProjFolder;
        // The finished panel is shown even if any earlier step failed.
        this.PanelFinished.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Tries MileTo.exe next to the running process, then one folder up, then the running
    /// executable itself. A shortcut is written only if the chosen file exists, and any failure
    /// leaves no shortcut without telling the user.
    /// </summary>
    private void CreateDesktopShortcut()
    {
        try
        {
            string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MileTo.lnk");
            string exePath = Environment.ProcessPath ?? "";
            string? appDir = Path.GetDirectoryName(exePath);
            string targetPath = Path.Combine(appDir ?? "", "MileTo.exe");

            // The ".." candidate is normalized with GetFullPath, so the shortcut stores an
            // absolute path without "..".
            if (!File.Exists(targetPath))
            {
                string rootDir = Path.Combine(appDir ?? "", "..", "MileTo.exe");
                if (File.Exists(rootDir))
                {
                    targetPath = Path.GetFullPath(rootDir);
                }
                else
                {
                    // As a last resort the shortcut points at the running process itself, which
                    // may have a different file name.
                    targetPath = exePath;
                }
            }
            else
            {
                targetPath = Path.GetFullPath(targetPath);
            }

            // The check is repeated because the fallback exePath may be empty or may no longer
            // exist.
            if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    // WScript.Shell is a COM object used through dynamic late binding. Its
                    // CreateShortcut and Save calls are resolved at run time, and binding errors
                    // land in the catch below.
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    if (shell != null)
                    {
                        // An existing MileTo.lnk on the desktop is overwritten when saved.
                        dynamic shortcut = shell.CreateShortcut(desktopPath);
                        shortcut.TargetPath = targetPath;
                        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                        shortcut.Description = "MileTo — Software de Presupuesto Eléctrico";
                        shortcut.Save();
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private void OnFinishAndLaunchClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult makes a caller's ShowDialog return true. Other ways of closing
        // leave it unset, so ShowDialog returns false. Setting it throws InvalidOperationException
        // if the window was opened with Show instead of ShowDialog.
        this.DialogResult = true;
        this.Close();
    }

    #endregion
}
