using System.IO;

namespace MileTo.Infrastructure;

/// <summary>
/// Turns the exception of a failed file, import or export operation into a message for the user,
/// and tells whether a file is held open by another program.
/// </summary>
public static class OperationFailureMessages
{
    // HRESULTs of ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION.
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    public static string ToUserMessage(Exception ex)
    {
        return ex switch
        {
            ProjectOperationException operation => operation.UserMessage,
            AggregateException { InnerException: not null } aggregate => ToUserMessage(aggregate.InnerException),
            FileNotFoundException notFound => $"No se encontró el archivo «{Path.GetFileName(notFound.FileName)}».",
            DirectoryNotFoundException => "No se encontró la carpeta indicada.",
            UnauthorizedAccessException => "No hay permisos para acceder al archivo o a la carpeta. Elige otra ubicación o revisa los permisos.",
            IOException io when io.HResult is SharingViolation or LockViolation =>
                "El archivo está abierto en otra aplicación (por ejemplo Excel o Adobe Reader). Ciérralo e inténtalo de nuevo.",
            IOException io => "No se pudo leer o escribir el archivo: " + io.Message,
            null => "La operación no se pudo completar.",
            _ => ex.Message
        };
    }

    /// <summary>
    /// True when the file exists and cannot be opened for exclusive writing because another
    /// program holds it. A missing file is not locked.
    /// </summary>
    public static bool IsFileLocked(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Read-only or forbidden: not held by another program; the save reports it itself.
            return false;
        }
    }
}
