/*
 * Writes per-user registry keys under HKCU Software\Classes so that .qce files, and on a
 * best-effort basis .qcreq files, open with the running executable and show their own icons.
 * Register first copies two icons out of the application's resources next to the executable when
 * they are missing. Where an icon file is still absent, it falls back to the executable's icon. It
 * then writes the extension → ProgId → description, DefaultIcon and open-command keys and asks the
 * shell to refresh its associations. Exceptions while writing the .qce keys propagate to the
 * caller; the .qcreq keys, icon extraction and the shell refresh swallow theirs.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Win32;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Registers the .qce file association for the current user without elevation.
/// </summary>
internal static class ShellRegistration
{
    /// <summary>
    /// The key path literals below repeat this ProgId, so the two must be kept identical.
    /// </summary>
    private const string ProgId = "MileTo.Project";

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    internal static void Register()
    {
        // ProcessPath can be null or empty; in that case nothing is registered.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return;
        }

        var installDir = Path.GetDirectoryName(exe) ?? string.Empty;
        var iconPath = Path.Combine(installDir, "Assets", "TormetorCostProject.ico");
        var requestIconPath = Path.Combine(installDir, "Assets", "TormetorCostSolicitud.ico");

        // Ensure icons exist on disk (release builds are single-file; Assets folder may be missing)
        EnsureIconOnDisk("pack://application:,,,/Assets/TormetorCostProject.ico", iconPath);
        EnsureIconOnDisk("pack://application:,,,/Assets/TormetorCostSolicitud.ico", requestIconPath);

        // Registry icon locations use the form "path",index, with index 0 meaning the first icon
        // in the file. If the .ico copy failed, the value becomes "<exe path>",0 and the
        // executable's own icon is used.
        var iconValue = File.Exists(iconPath) ? $"\"{iconPath}\",0" : $"\"{exe}\",0";
        // The request icon falls back to the project icon value, which may in turn already be the
        // executable.
        var requestIconValue = File.Exists(requestIconPath) ? $"\"{requestIconPath}\",0" : iconValue;

        // Proyectos MileTo
        using var qceExt = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.qce");
        // The empty name sets the key's default value, which maps the extension to the ProgId.
        qceExt.SetValue(string.Empty, ProgId);

        using var qceProgId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Project");
        qceProgId.SetValue(string.Empty, "Proyecto de MileTo");

        using var qceDefaultIcon = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Project\DefaultIcon");
        qceDefaultIcon.SetValue(string.Empty, iconValue);

        using var qceOpen = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Project\shell\open\command");
        // The shell substitutes the clicked file's path for %1. The quotes keep paths that contain
        // spaces intact as single arguments.
        qceOpen.SetValue(string.Empty, $"\"{exe}\" \"%1\"");

        RegisterSolicitudPacket(exe, requestIconValue);

        NotifyShellIconChange();
    }

    /// <summary>
    /// Any exception from the .qcreq keys is swallowed, so a failure here does not stop the .qce
    /// registration from completing.
    /// </summary>
    private static void RegisterSolicitudPacket(string exePath, string iconValue)
    {
        try
        {
            using var ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.qcreq");
            ext.SetValue(string.Empty, "MileTo.Solicitud.v1");

            using var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Solicitud.v1");
            progId.SetValue(string.Empty, "Paquete de Solicitud de Materiales Tormetor Cost");

            using var defaultIcon = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Solicitud.v1\DefaultIcon");
            defaultIcon.SetValue(string.Empty, iconValue);

            using var open = Registry.CurrentUser.CreateSubKey(@"Software\Classes\MileTo.Solicitud.v1\shell\open\command");
            open.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
        catch
        {
            // Request packet association is optional.
        }
    }

    /// <summary>
    /// An existing file is left untouched, so later runs skip the copy. If GetResourceStream
    /// returns null, nothing is written and the caller falls back to the executable's icon.
    /// </summary>
    private static void EnsureIconOnDisk(string packUri, string destinationPath)
    {
        try
        {
            if (File.Exists(destinationPath))
            {
                return;
            }

            var dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var uri = new Uri(packUri, UriKind.Absolute);
            var resource = System.Windows.Application.GetResourceStream(uri);
            if (resource is not null)
            {
                using var source = resource.Stream;
                using var dest = File.Create(destinationPath);
                source.CopyTo(dest);
            }
        }
        catch
        {
            // Icon extraction is cosmetic; registration still works with a fallback target.
        }
    }

    private static void NotifyShellIconChange()
    {
        try
        {
            // This is SHCNE_ASSOCCHANGED. With flags 0 and null items, it tells the shell that
            // file associations changed so icons are refreshed without signing out.
            const int shcneAssocchanged = 0x08000000;
            SHChangeNotify(shcneAssocchanged, 0, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
            // Optional shell refresh.
        }
    }
}
