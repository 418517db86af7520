/*
 * Splash screen that plays a roughly 700 ms progress animation with staged status texts, then
 * calls the callback passed to its constructor. Start is hooked to both Loaded and ContentRendered
 * and guarded by a flag, so the animation runs only once. The callback runs in a finally block, so
 * startup continues even if the animation throws.
 */
using System.Diagnostics;
using System.Windows;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf;

public partial class SplashWindow : Window
{
    private readonly Action _onInitialized;
    private bool _started;

    public SplashWindow(Action onInitialized)
    {
        InitializeComponent();
        _onInitialized = onInitialized;
        VersionText.Text = ProductVersionInfo.ProductVersionLabel;
        Loaded += (_, _) => Start();
        ContentRendered += (_, _) => Start();
    }

    public void Start()
    {
        if (_started)
            return;

        _started = true;
        // The task is discarded on purpose; RunAsync catches its own exceptions.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            await AnimateProgress();
        }
        catch (Exception ex)
        {
            WpfAppHost.Logger?.Warning("Splash", "Error en animación de splash.", ex);
        }
        finally
        {
            _onInitialized();
        }
    }

    private async Task AnimateProgress()
    {
        var container = (FrameworkElement)ProgressBar.Parent;
        // A fixed fallback width is used when the container has not been measured yet.
        var targetWidth = container.ActualWidth > 0 ? container.ActualWidth : 556;

        var statusMessages = new[]
        {
            (0.0, "Inicializando aplicación..."),
            (0.3, "Cargando servicios..."),
            (0.6, "Verificando sesión..."),
            (0.9, "Listo.")
        };

        var sw = Stopwatch.StartNew();
        const double totalMs = 700;

        while (sw.ElapsedMilliseconds < totalMs)
        {
            // Fraction of the duration elapsed. Example: at 350 ms, t is 0.5, so the bar is half
            // width and shows "50%". The status is "Cargando servicios..." because 0.3 ≤ 0.5 <
            // 0.6.
            var t = sw.ElapsedMilliseconds / totalMs;

            // Actualiza el ancho porque ActualWidth puede refrescarse tarde
            if (targetWidth <= 0 && container.ActualWidth > 0)
                targetWidth = container.ActualWidth;

            ProgressBar.Width = targetWidth * t;
            if (PercentText is not null)
                PercentText.Text = $"{(int)(t * 100)}%";

            // Scans from the highest threshold down so the latest stage reached wins.
            for (var i = statusMessages.Length - 1; i >= 0; i--)
            {
                if (t >= statusMessages[i].Item1)
                {
                    StatusText.Text = statusMessages[i].Item2;
                    break;
                }
            }

            // About one frame per step; the continuation resumes on the UI context, so the
            // controls can be updated directly.
            await Task.Delay(16);
        }

        // The loop stops before t reaches 1, so the bar is snapped to full width and 100%
        // afterwards.
        ProgressBar.Width = targetWidth > 0 ? targetWidth : 556;
        if (PercentText is not null)
            PercentText.Text = "100%";
        StatusText.Text = "Listo.";
        await Task.Delay(80);
    }
}
