/*
 * Declares a file dialog contract for save, open and folder prompts, plus result enums for project
 * lock conflicts and three-way save choices.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Infrastructure;

public interface IFileDialogService
{
    string? PromptSaveFile(string title, string defaultName, string filter);
    string? PromptOpenFile(string filter);
    string? PromptFolder(string description);
}

public enum ProjectLockResolution
{
    Cancel,
    ReadOnly,
    TakeOver
}

public enum ThreeWayResult
{
    Save,
    Discard,
    Cancel
}
