/*
 * Update contract: reports install state, channel, prepared version and download state, checks for
 * updates, downloads with integer progress, and applies either with a restart or on exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo.Wpf.Infrastructure;

public interface IUpdateService
{
    bool IsInstalled { get; }
    string Channel { get; }
    string? PreparedVersion { get; }
    bool IsDownloaded { get; }

    Task<string?> CheckForUpdatesAsync(CancellationToken ct = default);
    Task DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default);
    void ApplyAndRestart();
    void ApplyOnExit();
}
