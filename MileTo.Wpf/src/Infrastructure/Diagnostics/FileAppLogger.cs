using System.IO;
using System.Text;

namespace MileTo.Wpf.Infrastructure.Diagnostics;

/// <summary>
/// Registro de la aplicación en archivos diarios (<c>Logs/app-AAAAMMDD.log</c> bajo la carpeta de
/// datos local). Cada entrada lleva un identificador corto que el método devuelve, para citarlo en
/// mensajes de error. Un fallo al escribir nunca interrumpe al llamador.
/// </summary>
public sealed class FileAppLogger : IAppLogger
{
    private readonly object gate = new();
    private readonly string directory;
    private bool disposed;

    public FileAppLogger(string directory)
    {
        this.directory = directory;
    }

    /// <summary>Carpeta de los archivos de registro.</summary>
    public string LogDirectory => directory;

    public string Info(string category, string message, IReadOnlyDictionary<string, string>? properties = null)
        => Write(LogLevel.Info, category, message, null, properties);

    public string Warning(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Write(LogLevel.Warning, category, message, ex, properties);

    public string Error(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Write(LogLevel.Error, category, message, ex, properties);

    public string Critical(string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
        => Write(LogLevel.Critical, category, message, ex, properties);

    public string Write(LogLevel level, string category, string message, Exception? ex = null, IReadOnlyDictionary<string, string>? properties = null)
    {
        var now = DateTime.Now;
        var entryId = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append("] ")
            .Append(category).Append(" #").Append(entryId).Append(": ").Append(message);
        if (properties is not null)
        {
            foreach (var pair in properties)
                line.Append(" | ").Append(pair.Key).Append('=').Append(pair.Value);
        }

        if (ex is not null)
            line.AppendLine().Append(ex);

        lock (gate)
        {
            if (disposed)
                return entryId;
            try
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, $"app-{now:yyyyMMdd}.log"), line.AppendLine().ToString(), Encoding.UTF8);
            }
            catch (IOException)
            {
                // Logging must never break the caller (disk full, file held by a viewer...).
            }
            catch (UnauthorizedAccessException)
            {
                // Same as above: the entry is lost, the caller goes on.
            }
        }

        return entryId;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
        }
    }
}
