using System.Diagnostics;
using System.IO;

namespace MileTo.Wpf.Infrastructure.Security;

/// <summary>
/// Abre archivos, carpetas y enlaces con el programa asociado del sistema sin ejecutar nada:
/// rechaza extensiones ejecutables y esquemas que no sean web o correo. Nunca lanza; el motivo
/// del rechazo o del fallo vuelve en <c>error</c>.
/// </summary>
public static class SafeProcessLauncher
{
    private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
        ".msi", ".msp", ".scr", ".pif", ".cpl", ".hta", ".jar", ".reg", ".lnk", ".appref-ms"
    };

    public static bool TryOpenFile(string path, out string? error)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = "El archivo no existe.";
            return false;
        }

        if (BlockedExtensions.Contains(Path.GetExtension(path)))
        {
            error = "Por seguridad no se abren archivos ejecutables.";
            return false;
        }

        return TryStart(new ProcessStartInfo(Path.GetFullPath(path)) { UseShellExecute = true }, out error);
    }

    public static bool TryOpenFolder(string folderPath, out string? error)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            error = "La carpeta no existe.";
            return false;
        }

        // The folder goes to the shell as a quoted argument of the explorer, never as a command.
        var startInfo = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.GetFullPath(folderPath));
        return TryStart(startInfo, out error);
    }

    public static bool TryOpenUrl(string url, out string? error)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
        {
            error = "El enlace no es una dirección web válida.";
            return false;
        }

        return TryStart(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }, out error);
    }

    private static bool TryStart(ProcessStartInfo startInfo, out string? error)
    {
        try
        {
            using var process = Process.Start(startInfo);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
