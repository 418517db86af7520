/*
 * Static helpers that turn recent-project records and fixed template definitions into the landing
 * page's view models, and that carry out the actions those view models expose.
 * DetermineProjectState reads a budget state text from each project file. BuildRecentProject pairs
 * that state with styling from DescribeArchiveState and wires commands to open, reveal in
 * Explorer, copy the path, pin and remove. Pin and remove update RecentProjectsService and call
 * the caller-supplied reload delegate before showing a notification. CreateLandingSummary counts
 * the built items by state.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Dashboard;

public static class DashboardLandingCoordinator
{
    /// <summary>
    /// Iterator: every enumeration yields four new cards with new commands, so enumerating twice
    /// gives distinct objects. Each command starts the shell's template project creation with the
    /// card's id without awaiting it.
    /// </summary>
    public static IEnumerable<DashboardTemplateCardVm> CreateQuickTemplates(IShellNavigationHost shell)
    {
        yield return new DashboardTemplateCardVm
        {
            Id = "residential_building",
            Title = "Edificio Residencial",
            Subtitle = "RIC N° 01 al 10",
            NormaSec = "Vivienda Colectiva",
            Description = "Empalmes concentrados, shaft vertical, departamentos tipo y servicios comunes.",
            Icon = "🏢",
            AccentBrush = DashboardKpiBrushes.Blue,
            AccentSoftBrush = DashboardKpiBrushes.BlueSoft,
            UseTemplateCommand = new RelayCommand(() => _ = shell.NewProjectWithTemplateAsync("residential_building"))
        };

        yield return new DashboardTemplateCardVm
        {
            Id = "industrial_warehouse",
            Title = "Galpon Industrial",
            Subtitle = "RIC N° 02, 04, 10",
            NormaSec = "Fuerza Motriz",
            Description = "Subestacion, tableros de fuerza, bandejas portacables y fuerza motriz.",
            Icon = "🏭",
            AccentBrush = DashboardKpiBrushes.Amber,
            AccentSoftBrush = DashboardKpiBrushes.AmberSoft,
            UseTemplateCommand = new RelayCommand(() => _ = shell.NewProjectWithTemplateAsync("industrial_warehouse"))
        };

        yield return new DashboardTemplateCardVm
        {
            Id = "commercial_retail",
            Title = "Local Comercial",
            Subtitle = "RIC N° 02, 08, 10",
            NormaSec = "Retail & Clientes",
            Description = "Alumbrado de emergencia, clima, climatizacion y tableros comerciales.",
            Icon = "🏬",
            AccentBrush = DashboardKpiBrushes.Green,
            AccentSoftBrush = DashboardKpiBrushes.GreenSoft,
            UseTemplateCommand = new RelayCommand(() => _ = shell.NewProjectWithTemplateAsync("commercial_retail"))
        };

        // The Orange accent mapping gives Amber with AmberSoft, the same pair the industrial card
        // sets directly.
        yield return new DashboardTemplateCardVm
        {
            Id = "solar_pv_plant",
            Title = "Planta Solar FV",
            Subtitle = "RIC N° 19, 06",
            NormaSec = "ERNC / Solar",
            Description = "Inversores, arreglos DC/AC, protecciones y malla de puesta a tierra profunda.",
            Icon = "☀️",
            AccentBrush = DashboardKpiBrushes.ForAccent(DashboardExecutiveKpiAccent.Orange),
            AccentSoftBrush = DashboardKpiBrushes.ForAccentSoft(DashboardExecutiveKpiAccent.Orange),
            UseTemplateCommand = new RelayCommand(() => _ = shell.NewProjectWithTemplateAsync("solar_pv_plant"))
        };
    }

    /// <summary>
    /// Returns the status text, the caption and the foreground and background brushes for a recent
    /// project card.
    /// </summary>
    public static (string Text, string Caption, Brush Foreground, Brush Background) DescribeArchiveState(
        bool isMissing,
        DashboardProjectStateKind state)
    {
        // A missing file overrides whatever state was passed, so its card always shows the warning
        // style.
        if (isMissing)
        {
            return ("Archivo no encontrado", "La ruta ya no existe: quítalo de recientes o devuélvelo a su carpeta", DashboardKpiBrushes.Amber, DashboardKpiBrushes.AmberSoft);
        }

        // Unknown is not listed, so it and any other value get the neutral default pair.
        return state switch
        {
            DashboardProjectStateKind.Complete => ("Completo", "Listo para cerrar", DashboardKpiBrushes.Green, DashboardKpiBrushes.GreenSoft),
            DashboardProjectStateKind.InProgress => ("En progreso", "En desarrollo", DashboardKpiBrushes.Amber, DashboardKpiBrushes.AmberSoft),
            DashboardProjectStateKind.Draft => ("Borrador", "Pendiente de trabajo", DashboardKpiBrushes.Blue, DashboardKpiBrushes.BlueSoft),
            _ => ("Sin estado", "Estado no disponible", DashboardKpiBrushes.BlueDark, DashboardKpiBrushes.BlueSoft)
        };
    }

    /// <summary>
    /// Reveals a project in Windows Explorer. An existing file is selected inside its folder.
    /// Otherwise the parent folder is opened if it still exists. Only when neither exists is a
    /// warning shown.
    /// </summary>
    public static void OpenProjectFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path))
            {
                // The path is wrapped in quotes so spaces in it stay part of the single /select
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                return;
            }

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
                return;
            }

            WpfDialogService.Warning("Ubicacion de archivo", $"No se encontro la carpeta del archivo:\n{path}");
        }
        catch (Exception ex)
        {
            // Failures starting Explorer are logged, not shown to the user.
            AppLog.Error("Dashboard", "Error al abrir la carpeta en el Explorador", ex);
        }
    }

    /// <summary>
    /// The success notice comes after SetText, so a failed copy is only logged and no notice
    /// appears.
    /// </summary>
    public static void CopyProjectPathToClipboard(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            Clipboard.SetText(path);
            ShellNotificationService.Instance.ShowSuccess("Ruta copiada", "Ruta copiada al portapapeles con exito.");
        }
        catch (Exception ex)
        {
            AppLog.Error("Dashboard", "Error al copiar la ruta al portapapeles", ex);
        }
    }

    /// <summary>
    /// The service's TogglePin returns the new pinned state, which picks the notice. The reload
    /// runs first, so the list is refreshed before the message shows.
    /// </summary>
    public static void TogglePin(RecentProjectsService recentProjectsService, string path, Action reloadLandingState)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var pinned = recentProjectsService.TogglePin(path);
        reloadLandingState();
        if (pinned)
        {
            ShellNotificationService.Instance.ShowSuccess("Proyecto fijado", "El proyecto se mantendra anclado en la parte superior.");
        }
        else
        {
            ShellNotificationService.Instance.ShowInfo("Proyecto desanclado", "El proyecto se ordenara segun fecha reciente.");
        }
    }

    /// <summary>
    /// Removes the path both from RecentProjectsService and from the shell before reloading the
    /// landing state.
    /// </summary>
    public static void RemoveRecent(RecentProjectsService recentProjectsService, IShellNavigationHost shell, string path, Action reloadLandingState)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        recentProjectsService.RemoveProject(path);
        shell.RemoveRecentProject(path);
        reloadLandingState();
        ShellNotificationService.Instance.ShowInfo("Proyecto quitado", "El archivo fue eliminado de la lista de recientes.");
    }

    /// <summary>
    /// Iterator over four metric cards. Each count walks items again at the moment its card is
    /// produced.
    /// </summary>
    public static IEnumerable<DashboardMetricVm> CreateLandingSummary(IReadOnlyList<DashboardRecentProjectVm> items)
    {
        yield return new DashboardMetricVm
        {
            Title = "Proyectos totales",
            Value = items.Count.ToString("N0"),
            Caption = "Según la lista de recientes",
            AccentBrush = DashboardKpiBrushes.Blue,
            AccentSoftBrush = DashboardKpiBrushes.BlueSoft
        };

        yield return new DashboardMetricVm
        {
            Title = "Completos",
            Value = items.Count(x => x.StateKind == DashboardProjectStateKind.Complete).ToString("N0"),
            Caption = "Listos para entregar",
            AccentBrush = DashboardKpiBrushes.Green,
            AccentSoftBrush = DashboardKpiBrushes.GreenSoft
        };

        yield return new DashboardMetricVm
        {
            Title = "En progreso",
            Value = items.Count(x => x.StateKind == DashboardProjectStateKind.InProgress).ToString("N0"),
            Caption = "Trabajo activo",
            AccentBrush = DashboardKpiBrushes.Amber,
            AccentSoftBrush = DashboardKpiBrushes.AmberSoft
        };

        // Unknown states, such as those DetermineProjectState gives to missing or unreadable
        // files, are counted as drafts here.
        yield return new DashboardMetricVm
        {
            Title = "Borradores",
            Value = items.Count(x => x.StateKind is DashboardProjectStateKind.Draft or DashboardProjectStateKind.Unknown).ToString("N0"),
            Caption = "Pendientes de revisar",
            AccentBrush = DashboardKpiBrushes.BlueDark,
            AccentSoftBrush = DashboardKpiBrushes.BlueSoft
        };
    }

    /// <summary>
    /// Each command captures project.Path, so it keeps acting on that path even after the landing
    /// list is rebuilt.
    /// </summary>
    public static DashboardRecentProjectVm BuildRecentProject(
        RecentProjectInfo project,
        DashboardProjectStateKind state,
        IShellNavigationHost shell,
        RecentProjectsService recentProjectsService,
        Action reloadLandingState)
    {
        var style = DescribeArchiveState(project.IsMissing, state);
        // A blank stored name falls back to the file name without extension; a path ending in
        // torre.db shows torre.
        return new DashboardRecentProjectVm
        {
            Name = string.IsNullOrWhiteSpace(project.Name) ? Path.GetFileNameWithoutExtension(project.Path) : project.Name,
            Path = project.Path,
            StatusText = style.Text,
            StatusCaption = style.Caption,
            DisplayDate = project.DisplayDate,
            IsMissing = project.IsMissing,
            IsPinned = project.IsPinned,
            StateKind = state,
            AccentBrush = style.Foreground,
            AccentSoftBrush = style.Background,
            StatusForeground = style.Foreground,
            OpenCommand = new RelayCommand(() => _ = shell.OpenRecentProjectAsync(project.Path)),
            OpenFolderCommand = new RelayCommand(() => OpenProjectFolder(project.Path)),
            CopyPathCommand = new RelayCommand(() => CopyProjectPathToClipboard(project.Path)),
            TogglePinCommand = new RelayCommand(() => TogglePin(recentProjectsService, project.Path, reloadLandingState)),
            RemoveRecentCommand = new RelayCommand(() => RemoveRecent(recentProjectsService, shell, project.Path, reloadLandingState))
        };
    }

    /// <summary>
    /// Classifies a project by matching its stored budget state text against Spanish and English
    /// fragments, case-insensitively. A missing file or any read failure gives Unknown. Absent or
    /// unrecognized text gives Draft.
    /// </summary>
    public static DashboardProjectStateKind DetermineProjectState(
        RecentProjectInfo project,
        ProjectFileFormatDetector formatDetector,
        IProjectRepository projectRepo)
    {
        if (project.IsMissing)
        {
            return DashboardProjectStateKind.Unknown;
        }

        try
        {
            // SQLite files only peek the state value, while legacy JSON files are fully loaded to
            // reach Proyecto.EstadoPresupuesto. Other formats yield null and end as Draft.
            var format = formatDetector.Detect(project.Path);
            var stateText = (format switch
            {
                ProjectFileFormat.Sqlite => projectRepo.PeekSQLiteEstadoPresupuesto(project.Path),
                ProjectFileFormat.LegacyJson => projectRepo.LoadProjectFile(project.Path, ProjectJsonSerializer.Options).Proyecto?.EstadoPresupuesto,
                _ => null
            })?.Trim();

            if (string.IsNullOrWhiteSpace(stateText))
            {
                return DashboardProjectStateKind.Draft;
            }

            // Checks run in order, so text with both a completion and a progress fragment counts
            // as Complete. For example, Aprobado en revisión gives Complete and En curso gives
            // InProgress.
            if (stateText.Contains("complet", StringComparison.OrdinalIgnoreCase) || stateText.Contains("aprob", StringComparison.OrdinalIgnoreCase))
            {
                return DashboardProjectStateKind.Complete;
            }

            // Both revision spellings are listed because an ordinal comparison treats o and ó as
            // different characters even when ignoring case.
            if (stateText.Contains("progres", StringComparison.OrdinalIgnoreCase) ||
                stateText.Contains("curso", StringComparison.OrdinalIgnoreCase) ||
                stateText.Contains("revision", StringComparison.OrdinalIgnoreCase) ||
                stateText.Contains("revisión", StringComparison.OrdinalIgnoreCase))
            {
                return DashboardProjectStateKind.InProgress;
            }

            if (stateText.Contains("borr", StringComparison.OrdinalIgnoreCase) || stateText.Contains("draft", StringComparison.OrdinalIgnoreCase))
            {
                return DashboardProjectStateKind.Draft;
            }

            return DashboardProjectStateKind.Draft;
        }
        catch
        {
            // Any exception from detection, reading or parsing is swallowed and reported as
            // Unknown, so one unreadable file yields a state instead of an error.
            return DashboardProjectStateKind.Unknown;
        }
    }
}
