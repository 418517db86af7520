/*
 * Two enums for the preferences shell: its seven sections, and the update states, which run from
 * Idle and Checking through downloading and applying to Error.
 */
using System.Windows;
using MileTo.Wpf.Auth;
using MileTo.Wpf.Controls;
using MileTo.Wpf.Controls.Tour;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Navigation;

namespace MileTo.Wpf.Features.Preferences;

public enum PreferencesSection
{
    Identity,
    General,
    Theme,
    Updates,
    Diagnostics,
    Users,
    Shortcuts,
}

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToInstall,
    Applying,
    Error,
}
