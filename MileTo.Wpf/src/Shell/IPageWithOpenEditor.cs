/*
 * Lets a page try to commit an open editor and expose any error text.
 */
namespace MileTo.Wpf.Shell;

public interface IPageWithOpenEditor
{
    bool TryCommitOpenEditor();

    string? OpenEditorError { get; }
}
