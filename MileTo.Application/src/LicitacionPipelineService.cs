/*
 * Keeps a list of licitaciones in one indented JSON file, reading and rewriting the whole file on
 * every call. Each public method holds the same lock, and every change runs a full read, modify
 * and write cycle through Load and Persist, so calls within one process never interleave.
 * GetNextCorrelativo finds the highest correlativo number in the stored entries, or in .qce file
 * names when none is found, and numbers the next one after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MileTo;

public sealed class LicitacionPipelineService : ILicitacionPipelineService
{
    /// <summary>
    /// num takes one to four digits after PEL and an optional separator, and the year group is
    /// optional. The match is not anchored, so the file name "Oferta pel_7.qce" yields 7.
    /// </summary>
    private static readonly Regex CorrelativoRegex = new(@"PEL[-_ ]?(?<num>\d{1,4})[-_ ]?A?(?<yr>\d{4})?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly string _storagePath;
    private readonly object _syncRoot = new();

    /// <summary>
    /// A custom path is used as given and its folder is not created. Otherwise the file lives in a
    /// MileTo folder under the user's local application data, which is created here.
    /// </summary>
    public LicitacionPipelineService(string? customPath = null) {
        if (!string.IsNullOrWhiteSpace(customPath)) {
            _storagePath = customPath;
            return;
        }
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appDir = Path.Combine(localAppData, "MileTo");
        Directory.CreateDirectory(appDir);
        _storagePath = Path.Combine(appDir, "cartera_licitaciones.json");
    }

    /// <summary>
    /// Any read or parse failure returns an empty list instead of throwing.
    /// </summary>
    public IReadOnlyList<LicitacionItem> GetAll() {
        lock (_syncRoot) {
            try {
                return Load();
            }
            catch {
                return Array.Empty<LicitacionItem>();
            }
        }
    }

    /// <summary>
    /// Replaces the entry whose Id or Correlativo matches, ignoring case. Otherwise the new item is
    /// put first in the list.
    /// </summary>
    public void Save(LicitacionItem item) {
        if (item == null) return;
        lock (_syncRoot) {
            var list = Load();
            var idx = list.FindIndex(x => string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Correlativo, item.Correlativo, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) list[idx] = item;
            else list.Insert(0, item);
            Persist(list);
        }
    }

    /// <summary>
    /// Removes every entry with that Id, ignoring case, and rewrites the file even when nothing
    /// matched.
    /// </summary>
    public void Delete(string id) {
        if (string.IsNullOrWhiteSpace(id)) return;
        lock (_syncRoot) {
            var list = Load();
            list.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            Persist(list);
        }
    }

    /// <summary>
    /// The year only sets the suffix, and the numbering continues across years: a highest stored
    /// number of 41 gives "PEL-042-" plus the year. GetAll takes the same lock again, which works
    /// because Monitor locks are re-entrant on one thread.
    /// </summary>
    public string GetNextCorrelativo(int? year = null) {
        var useYear = year ?? DateTime.Now.Year;
        lock (_syncRoot) {
            var all = GetAll();
            var max = 0;
            
            // 1. Buscar máximo en base de datos
            foreach (var item in all) {
                var m = CorrelativoRegex.Match(item.Correlativo ?? "");
                if (m.Success && int.TryParse(m.Groups["num"].Value, out var num) && num > max)
                    max = num;
            }
            
            // 2. Buscar máximo en disco (por si se crearon archivos manualmente o se borró la base de datos)
            if (max == 0) {
                // Any file system error is swallowed and leaves max at 0, so the numbering starts
                // again at 1.
                try {
                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var projectsDir = Path.Combine(docs, "Presupuestos Electricos");
                    if (Directory.Exists(projectsDir)) {
                        var files = Directory.GetFiles(projectsDir, "*.qce");
                        foreach (var file in files) {
                            var m = CorrelativoRegex.Match(Path.GetFileName(file));
                            if (m.Success && int.TryParse(m.Groups["num"].Value, out var num) && num > max)
                                max = num;
                        }
                    }
                } catch { }
            }

            // The number is padded to at least three digits: 7 gives "PEL-008-" and 1234 gives
            // "PEL-1235-", each followed by the year.
            var next = max > 0 ? max + 1 : 1;
            return $"PEL-{next:000}-{useYear}";
        }
    }

    /// <summary>
    /// Only the first entry with that correlativo is updated. Linking a file also moves a Borrador
    /// entry to EnEstudio, and an unknown correlativo writes nothing.
    /// </summary>
    public void LinkQce(string correlativo, string qcePath) {
        if (string.IsNullOrWhiteSpace(correlativo)) return;
        lock (_syncRoot) {
            var list = Load();
            var item = list.FirstOrDefault(x => string.Equals(x.Correlativo, correlativo, StringComparison.OrdinalIgnoreCase));
            if (item != null) {
                item.QceFilePath = qcePath;
                if (item.Estado == LicitacionEstado.Borrador) item.Estado = LicitacionEstado.EnEstudio;
                Persist(list);
            }
        }
    }

    /// <summary>
    /// Overwrites the whole file with the full list. Every caller holds the lock first.
    /// </summary>
    private void Persist(List<LicitacionItem> items) {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(items, options);
        File.WriteAllText(_storagePath, json);
    }

    /// <summary>
    /// A missing file reads as an empty list; an unreadable one throws, so a write never replaces
    /// a portfolio it could not read.
    /// </summary>
    private List<LicitacionItem> Load() {
        if (!File.Exists(_storagePath)) return new List<LicitacionItem>();
        var json = File.ReadAllText(_storagePath);
        return JsonSerializer.Deserialize<List<LicitacionItem>>(json) ?? new List<LicitacionItem>();
    }
}
