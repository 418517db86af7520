using System.IO;
using System.Text.Json;

namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Credencial de acceso al canal de actualizaciones por usuario: el servidor de licencias la
/// entrega al ingresar en línea y la descarga de actualizaciones la presenta al servidor.
/// Se guarda por correo (en minúsculas) en <c>update-access.json</c> de la carpeta de datos local.
/// </summary>
public sealed class UpdateAccessCredentialStore
{
    private readonly string filePath;

    public UpdateAccessCredentialStore()
        : this(Path.Combine(ProductPaths.GetLocalAppDataRoot(), "update-access.json"))
    {
    }

    public UpdateAccessCredentialStore(string filePath)
    {
        this.filePath = filePath;
    }

    public void Save(string email, string token)
    {
        var all = ReadAll();
        all[Key(email)] = token;
        WriteAll(all);
    }

    public void Remove(string email)
    {
        var all = ReadAll();
        if (all.Remove(Key(email)))
            WriteAll(all);
    }

    /// <summary>La credencial guardada para el correo, o null si no hay.</summary>
    public string? TryGet(string email)
        => string.IsNullOrWhiteSpace(email) ? null : ReadAll().GetValueOrDefault(Key(email));

    private static string Key(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    private Dictionary<string, string> ReadAll()
    {
        try
        {
            if (File.Exists(filePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(filePath)) ?? new();
        }
        catch (JsonException)
        {
            // A damaged file counts as empty; the next online login writes it again.
        }

        return new Dictionary<string, string>();
    }

    private void WriteAll(Dictionary<string, string> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(all));
    }
}
