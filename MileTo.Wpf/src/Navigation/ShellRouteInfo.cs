namespace MileTo.Wpf.Navigation;

/// <summary>Metadata de un route: grupo, título y proyecto del breadcrumb.</summary>
public sealed record ShellRouteInfo(
    ShellRoute Route,
    string Group,
    string Title,
    string BreadcrumbProject = "");
