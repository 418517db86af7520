/*
 * Keeps the last UfClp and UsdClp values and their fetch time in one JSON file. CachePath is
 * normally the product path, and tests can swap it through a disposable scope that puts back
 * whatever override was active before. TryRead returns null rather than throwing. Write replaces
 * the file through a temporary copy and swallows errors. IsStale measures the age of a timestamp
 * against StaleHours in UTC.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo.Infrastructure;

public static class EconomicIndicatorCache
{
    private static string? cachePathOverride;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private const string FileName = "indicators_cache.json";

    /// <summary>Horas antes de considerar el último valor válido una obsolescencia crítica.</summary>
    public const int StaleHours = 24;

    private sealed class CachePathScope : IDisposable
    {
        private string? previous;
        public CachePathScope(string? previous)
        {
            this.previous = previous;
        }
        public void Dispose()
        {
            cachePathOverride = previous;
        }
    }

    public static string CachePath => cachePathOverride ?? ProductPaths.EconomicIndicatorsCacheFile();

    /// <summary>
    /// Scopes can nest: each one remembers the override that was active when it was created, so
    /// disposing them in reverse order restores each level in turn.
    /// </summary>
    public static IDisposable UseCachePathForTests(string path)
    {
        string? prev = cachePathOverride;
        cachePathOverride = path;
        return new CachePathScope(prev);
    }

    public sealed class CachedIndicators
    {
        public decimal UfClp { get; set; }
        public decimal UsdClp { get; set; }
        public DateTime FetchedAt { get; set; } = DateTime.MinValue;
    }

    public static CachedIndicators? TryRead()
    {
        try
        {
            var path = CachePath;
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path, Encoding.UTF8);
            var obj = JsonSerializer.Deserialize<CachedIndicators>(json, JsonOpts);
            // A zero or negative UfClp counts as no cache. This includes the 0 default when the
            // property is absent from the JSON.
            if (obj is null || obj.UfClp <= 0) return null;
            return obj;
        }
        catch { return null; }
    }

    public static void Write(decimal ufClp, decimal usdClp, DateTime fetchedAt)
    {
        try
        {
            var path = CachePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var obj = new CachedIndicators { UfClp = ufClp, UsdClp = usdClp, FetchedAt = fetchedAt };
            var json = JsonSerializer.Serialize(obj, JsonOpts);
            // Writing to a .tmp sibling and then moving it over the target replaces the cache file
            // in one step, instead of truncating and rewriting it in place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        }
        catch { }
    }

    public static bool IsStale(DateTime fetchedAt)
    {
        // MinValue is the FetchedAt default, so a cache with no timestamp is always stale.
        if (fetchedAt == DateTime.MinValue) return true;
        // For example, a value fetched 25 hours ago gives 25 >= 24 and is stale, while 23.9 hours
        // is still fresh.
        return (DateTime.UtcNow - fetchedAt.ToUniversalTime()).TotalHours >= StaleHours;
    }
}
