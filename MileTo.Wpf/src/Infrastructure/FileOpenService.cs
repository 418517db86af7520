/*
 * Opens files or folders; a file open reports success, a missing file or a viewer failure.
 */
using System.Windows;

namespace MileTo.Wpf.Infrastructure;

public enum FileOpenResult
{
    Success,
    FileNotFound,
    ViewerFailed
}

public interface IFileOpenService
{
    FileOpenResult OpenFile(string filePath);
    void OpenFolder(string folderPath);
}
