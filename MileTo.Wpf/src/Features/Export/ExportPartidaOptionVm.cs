/*
 * Wraps one selectable export option with an id, a display label and a title flag. The second
 * constructor copies those three values from an ExportPartidaOption.
 */
namespace MileTo.Wpf.Features.Export;

public sealed class ExportPartidaOptionVm
{
    public ExportPartidaOptionVm(
        string id,
        string label,
        bool isTitle)
    {
        Id = id;
        Label = label;
        IsTitle = isTitle;
    }

    public ExportPartidaOptionVm(ExportPartidaOption option)
        : this(option.Id, option.Label, option.IsTitle)
    {
    }

    public string Id { get; }
    public string Label { get; }
    public bool IsTitle { get; }
}
