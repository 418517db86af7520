/*
 * Opens files and folders through SafeProcessLauncher after checking that the path exists,
 * reporting file outcomes as FileOpenResult values. Folder opening gives no result at all.
 */
using System.IO;
using MileTo.Infrastructure;
using MileTo.Wpf.Infrastructure.Security;

namespace MileTo.Wpf.Infrastructure;

public sealed class WpfFileOpenService : IFileOpenService
{
    public FileOpenResult OpenFile(string filePath)
    {
        // Blank paths and missing files both report FileNotFound, so only an existing file reaches
        // the launcher.
        if (string.IsNullOrWhiteSpace(filePath))
            return FileOpenResult.FileNotFound;

        if (!File.Exists(filePath))
            return FileOpenResult.FileNotFound;

        // Any launcher failure becomes ViewerFailed; its out detail is discarded.
        return SafeProcessLauncher.TryOpenFile(filePath, out _)
            ? FileOpenResult.Success
            : FileOpenResult.ViewerFailed;
    }

    /// <summary>
    /// Returns silently for blank or missing folders, and the launcher result is ignored.
    /// </summary>
    public void OpenFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        if (!Directory.Exists(folderPath))
            return;

        SafeProcessLauncher.TryOpenFolder(folderPath, out _);
    }
}
