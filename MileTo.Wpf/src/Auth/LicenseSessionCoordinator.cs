/*
 * Keeps one static heartbeat loop for the current licensed session. Initialize stores the email,
 * session id and service in shared static fields, replaces any running timer, and schedules a
 * check every 15 seconds plus one extra check a second after start. CheckHeartbeatAsync asks the
 * service whether the session is still active. When it is not, it stops the timer and raises
 * SessionDisplaced on the WPF dispatcher. ResumeAsync obtains a new session id for the stored
 * email and restarts the loop through Initialize.
 */
using System.Windows.Threading;

namespace MileTo.Wpf.Auth;

public static class LicenseSessionCoordinator
{
    private static System.Timers.Timer? _timer;
    private static string? _email;
    private static string? _sessionId;
    private static IRemoteLicenseService? _licenseService;
    /// <summary>
    /// True while a heartbeat request is awaited; CheckHeartbeatAsync returns at once while it is
    /// set, so ticks that arrive during a slow request are skipped, not queued.
    /// </summary>
    private static bool _isChecking;

    public static event Action<string?>? SessionDisplaced;

    public static void Initialize(string email, string sessionId, IRemoteLicenseService licenseService)
    {
        Stop();
        _email = email;
        _sessionId = sessionId;
        _licenseService = licenseService;

        // The fields are already overwritten when this check fails, so blank arguments leave the
        // old timer stopped and start no new one.
        if (string.IsNullOrWhiteSpace(_email) || string.IsNullOrWhiteSpace(_sessionId) || _licenseService == null)
            return;

        // Verificación periódica cada 15s
        _timer = new System.Timers.Timer(15000);
        // Elapsed fires on a thread-pool thread, which is why SessionDisplaced is raised through
        // the dispatcher below.
        _timer.Elapsed += async (s, e) => await CheckHeartbeatAsync();
        _timer.AutoReset = true;
        _timer.Start();

        // Lanzar primer chequeo en background tras 1s
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            await CheckHeartbeatAsync();
        });
    }

    public static void Stop()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }
    }

    public static async Task CheckHeartbeatAsync()
    {
        if (_isChecking || _timer == null || string.IsNullOrWhiteSpace(_email) || string.IsNullOrWhiteSpace(_sessionId) || _licenseService == null)
            return;

        _isChecking = true;
        try
        {
            var result = await _licenseService.SendHeartbeatAsync(_email, _sessionId);
            if (!result.IsActive)
            {
                // Stopping first nulls _timer, so the guard in CheckHeartbeatAsync turns any later
                // tick or pending first check into a no-op.
                Stop();
                // ErrorMessage wins, then DisplacedBy, then the fixed text; an empty ErrorMessage
                // with DisplacedBy set passes DisplacedBy.
                var reason = !string.IsNullOrWhiteSpace(result.ErrorMessage) 
                    ? result.ErrorMessage 
                    : (!string.IsNullOrWhiteSpace(result.DisplacedBy) 
                        ? result.DisplacedBy 
                        : "otro equipo");
                
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    SessionDisplaced?.Invoke(reason);
                });
            }
        }
        catch
        {
            // Ignorar errores de red transitorios en heartbeat
        }
        finally
        {
            _isChecking = false;
        }
    }
    
    public static async Task<bool> ResumeAsync()
    {
        if (string.IsNullOrWhiteSpace(_email) || _licenseService == null)
            return false;
            
        // Exceptions from the service are not caught here and reach the caller.
        var res = await _licenseService.ResumeSessionAsync(_email);
        if (res.Success && !string.IsNullOrWhiteSpace(res.NewSessionId))
        {
            _sessionId = res.NewSessionId;
            Initialize(_email, _sessionId, _licenseService);
            return true;
        }
        return false;
    }
}
