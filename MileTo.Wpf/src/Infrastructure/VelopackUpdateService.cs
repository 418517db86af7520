/*
 * Runs the Velopack update flow in a fixed order. CheckForUpdatesAsync records the available
 * release, and DownloadUpdateAsync needs that record and marks the release as prepared.
 * ApplyAndRestart or ApplyOnExit then install the prepared release, or one Velopack already holds
 * pending a restart. Every feed and package request passes through CredentialDownloader, which
 * adds the session user's token.
 */
using MileTo.Wpf.Auth;
using Velopack;
using Velopack.Sources;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Actualizaciones por Velopack desde <see cref="ProductVersionInfo.UpdateFeedUrl"/>. Las
/// descargas presentan la credencial de actualización del usuario en sesión
/// (<see cref="UpdateAccessCredentialStore"/>) como token Bearer.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    private readonly UpdateManager manager;
    /// <summary>
    /// Set by the last check; null until then or when no newer release exists.
    /// </summary>
    private UpdateInfo? available;
    private VelopackAsset? prepared;

    public VelopackUpdateService()
    {
        var source = new SimpleWebSource(ProductVersionInfo.UpdateFeedUrl, new CredentialDownloader(new UpdateAccessCredentialStore()));
        manager = new UpdateManager(source);
    }

    public bool IsInstalled => manager.IsInstalled;

    /// <summary>Canal de Velopack de esta instalación (el del sistema operativo si no se fijó otro).</summary>
    public string Channel => VelopackRuntimeInfo.GetOsShortName(VelopackRuntimeInfo.SystemOs);

    /// <summary>
    /// Falls back to the release Velopack reports as pending restart, so a download left by an
    /// earlier run still counts.
    /// </summary>
    public string? PreparedVersion => (prepared ?? manager.UpdatePendingRestart)?.Version?.ToString();

    public bool IsDownloaded => prepared is not null || manager.IsUpdatePendingRestart;

    public async Task<string?> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        // Outside a Velopack install there is nothing to check, and null reads the same as no
        // update.
        if (!manager.IsInstalled)
            return null;

        // Cancellation is checked only here; the check call itself does not take the token.
        ct.ThrowIfCancellationRequested();
        available = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        return available?.TargetFullRelease.Version.ToString();
    }

    public async Task DownloadUpdateAsync(IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (available is null)
            throw new InvalidOperationException("No hay una actualización disponible para descargar.");

        await manager.DownloadUpdatesAsync(available, p => progress?.Report(p), ct).ConfigureAwait(false);
        // Set only after the download completes, so a failed or cancelled download leaves nothing
        // prepared.
        prepared = available.TargetFullRelease;
    }

    public void ApplyAndRestart()
    {
        var asset = prepared ?? manager.UpdatePendingRestart
            ?? throw new InvalidOperationException("No hay una actualización descargada.");
        manager.ApplyUpdatesAndRestart(asset);
    }

    public void ApplyOnExit()
    {
        var asset = prepared ?? manager.UpdatePendingRestart
            ?? throw new InvalidOperationException("No hay una actualización descargada.");
        // Velopack waits for this process to exit, then installs without UI and does not restart.
        manager.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
    }

    /// <summary>Descargas HTTP con el token de actualización del usuario en sesión, si lo hay.</summary>
    private sealed class CredentialDownloader(UpdateAccessCredentialStore credentials) : IFileDownloader
    {
        private readonly HttpClientFileDownloader inner = new();

        public Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
            => inner.DownloadFile(url, targetFile, progress, WithToken(headers), timeout, cancelToken);

        public Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
            => inner.DownloadBytes(url, WithToken(headers), timeout);

        public Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
            => inner.DownloadString(url, WithToken(headers), timeout);

        private IDictionary<string, string>? WithToken(IDictionary<string, string>? headers)
        {
            // Read on every request, so a change of session user takes effect on the next
            // download; a blank email gives no token.
            var token = credentials.TryGet(SessionManager.UserEmail);
            if (string.IsNullOrWhiteSpace(token))
                return headers;

            // Copies the caller's headers instead of changing them, and replaces any Authorization
            // header already there.
            var all = headers is null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            all["Authorization"] = "Bearer " + token;
            return all;
        }
    }
}
