using System.ComponentModel;
using System.IO;

namespace MileTo.Wpf.Controls;

/// <summary>
/// Wrapper para un archivo físico en el disco duro que permite selección.
/// </summary>
public sealed class SelectableFileItem : INotifyPropertyChanged
{
    private bool isSelected;

    /// <summary>
    /// Size and date are read once here; later changes on disk are not reflected.
    /// </summary>
    public SelectableFileItem(string fullPath, string displayName)
    {
        FullPath = fullPath;
        Name = displayName;
        Extension = Path.GetExtension(fullPath);
        // The extension with its dot removed and in upper case is used as the badge, e.g. ".pdf"
        // gives "PDF"; a path with no extension gives "FILE".
        ExtensionBadge = string.IsNullOrWhiteSpace(Extension) ? "FILE" : Extension.TrimStart('.').ToUpperInvariant();

        try
        {
            var info = new FileInfo(fullPath);
            // Below 1 MiB the size shows as whole KB, so 300 bytes shows "0 KB" and 1536 bytes
            // shows "2 KB" (N0 rounds); from 1 MiB up it uses one decimal, e.g. "2.5 MB".
            SizeText = info.Length < 1024 * 1024
                ? $"{info.Length / 1024.0:N0} KB"
                : $"{info.Length / (1024.0 * 1024.0):N1} MB";
            LastModifiedText = info.LastWriteTime.ToString("dd/MM/yyyy HH:mm");
        }
        catch
        {
            SizeText = "—";
            LastModifiedText = "";
        }
    }

    /// <summary>
    /// Ruta absoluta en disco.
    /// </summary>
    public string FullPath { get; }

    /// <summary>
    /// Nombre del archivo para mostrar.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Extensión del archivo (incluyendo el punto).
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// Extensión en mayúsculas para el badge (sin el punto).
    /// </summary>
    public string ExtensionBadge { get; }

    /// <summary>
    /// Tamaño legible (KB o MB).
    /// </summary>
    public string SizeText { get; }

    /// <summary>
    /// Fecha de última modificación.
    /// </summary>
    public string LastModifiedText { get; }

    /// <summary>
    /// Indica si el archivo está seleccionado.
    /// </summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Raises the event only on a real change, so bound checkboxes do not trigger redundant
            // updates.
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
