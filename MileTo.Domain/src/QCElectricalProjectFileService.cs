using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MileTo.Services;

namespace MileTo
{

    public class MOTableRow
    {
        public string ItemId { get; set; } = string.Empty;
        public string Tarea { get; set; } = string.Empty;
        public string? Code { get; set; }
        public string Unit { get; set; } = string.Empty;
        public decimal Costo { get; set; }
        public decimal Cant { get; set; }
        public decimal Total { get; set; }
        public string? Nota { get; set; }
    }

    public class TotalesRow
    {
        public string Item { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public decimal MaterialesClp { get; set; }
        public decimal ManoObraClp { get; set; }
        public decimal Auditoria5Pct { get; set; }
        public decimal TotalClp { get; set; }
        public decimal MaterialesUf { get; set; }
        public decimal ManoObraUf { get; set; }
        public decimal TotalUf { get; set; }

        /// <summary>Moneda de reporte en este ítem (p. ej. RUT con "RUT en UF"). Vacío = equipo por defecto.</summary>
        public string? ItemMoneda { get; set; }
    }

    /// <summary>
    /// Project file layout: a zip with data.json (required for a load to succeed) and an optional
    /// workbook entry. Extracted workbooks go to %TEMP%\QEC, named after the project file.
    /// </summary>
    public static class QCElectricalProjectFileService
    {
        private const string DataEntryName = "data.json";
        private const string WorkbookEntryName = "cotizacion.xlsx";
        // 150 MB total: generous for a cotizacion with many line items + a modest embedded Excel.
        private const long MaxArchiveExpandedBytes = 150L * 1024 * 1024;

        public static void SaveProject(
            string filePath,
            List<MaterialRow> materials,
            List<MOTableRow> laborRows,
            List<TotalesRow> totalesRows,
            string? spreadsheetPath,
            List<PartidaWorkflowRow>? workflowStates = null,
            List<PrecioCongeladoRow>? frozenPrices = null,
            List<ProactiveAlertRuleRow>? proactiveAlertRules = null)
        {
            var data = new ProjectFileData
            {
                Materials = materials,
                MORows = laborRows,
                TotalesRows = totalesRows,
                WorkflowStates = workflowStates,
                FrozenPrices = frozenPrices,
                ProactiveAlertRules = proactiveAlertRules
            };

            // Uses the source-generated context. Any type reachable from ProjectFileData's
            // properties is covered, so new row types need no extra registration.
            var json = JsonSerializer.Serialize(data, ProjectFileDataJsonContext.Default.ProjectFileData);

            // Create zip to a temp file first, then replace the target, so a failed save
            // can't destroy a previously good project file (no half-written .qce).
            var tempPath = filePath + ".sav";
            try
            {
                using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                {
                    var entry = zip.CreateEntry(DataEntryName, CompressionLevel.Optimal);
                    // The writer must be disposed before the next entry is created, because a zip
                    // in Create mode allows only one open entry stream at a time.
                    using (var stream = entry.Open())
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(json);
                    }

                    // A null, empty or missing spreadsheet path is skipped silently, and the
                    // archive then holds only data.json.
                    if (!string.IsNullOrEmpty(spreadsheetPath) && File.Exists(spreadsheetPath))
                    {
                        zip.CreateEntryFromFile(spreadsheetPath, WorkbookEntryName, CompressionLevel.Optimal);
                    }
                }
            }
            catch
            {
                // Removes the partial .sav, then rethrows the original error. A failed cleanup
                // must not hide that error.
                try { File.Delete(tempPath); } catch { }
                throw;
            }

            // The target is replaced by the move itself, so the previous file stays in place
            // when the replacement fails.
            try
            {
                File.Move(tempPath, filePath, true);
            }
            catch (IOException ex)
            {
                // Fallback: the finished archive moves to %TEMP%\QEC\<name>.qce, overwriting any
                // earlier one. The thrown message carries that path so the user can recover it.
                var tempDir = Path.Combine(Path.GetTempPath(), "QEC");
                Directory.CreateDirectory(tempDir);
                var tempName = Path.GetFileNameWithoutExtension(filePath) + ".qce";
                var tempDest = Path.Combine(tempDir, tempName);
                File.Move(tempPath, tempDest, true);
                throw new IOException($"No se pudo guardar en {filePath} (puede estar abierto en Excel). Se guardó en: {tempDest}", ex);
            }
        }

        public static ProjectFileData? LoadProject(string filePath)
        {
            using var zip = ZipFile.OpenRead(filePath);

            // Zip-bomb / oversize protection: reject archives whose declared expanded size
            // exceeds the application limit before materializing any entry.
            long totalExpanded = 0;
            // Sums the declared uncompressed sizes without reading any data. Example: entries of
            // 100, 40 and 20 MiB throw on the third, at 160 MiB.
            foreach (var e in zip.Entries)
            {
                totalExpanded += e.Length;
                if (totalExpanded > MaxArchiveExpandedBytes)
                    throw new InvalidDataException(
                        $"El archivo parece ser demasiado grande o está corrupto (>{MaxArchiveExpandedBytes / (1024 * 1024)} MiB descomprimidos). Descarta la operación.");
            }

            var dataEntry = zip.GetEntry(DataEntryName);
            // Without data.json the result is null, even if a workbook entry exists, and nothing
            // is extracted.
            if (dataEntry == null)
                return null;

            using var stream = dataEntry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var json = Encoding.UTF8.GetString(ms.ToArray());
            // This can also yield null when the JSON is the literal null. The workbook is still
            // extracted in that case.
            var project = JsonSerializer.Deserialize(json, ProjectFileDataJsonContext.Default.ProjectFileData);

            // Validate the embedded workbook entry — declared
            // size BEFORE extracting/materializing it, and match the workbook signature
            // by extension, not just a fixed entry name.
            var workbookEntry = FindWorkbookEntry(zip);
            if (workbookEntry != null)
            {
                // This per-entry limit is checked in addition to the 150 MiB archive total.
                if (workbookEntry.Length > QubiCostIoLimits.MaxProjectEntryBytes)
                    throw new InvalidDataException(
                        $"El libro Excel embebido es demasiado grande ({workbookEntry.Length / (1024 * 1024)} MiB). Descarta la operación.");

                var tempDir = Path.Combine(Path.GetTempPath(), "QEC");
                Directory.CreateDirectory(tempDir);
                // The name always ends in .xlsm, whatever the entry's own extension is. It must
                // match GetTempWorkbookPath. Example: "torre.qce" gives %TEMP%\QEC\torre.xlsm.
                var tempFile = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(filePath) + ".xlsm");
                workbookEntry.ExtractToFile(tempFile, overwrite: true);
                if (project != null)
                    project.Version = 2;
            }

            return project;
        }

        // The spreadsheet snapshot was historically stored under one fixed entry name. Keep
        // reading that name first for backwards compatibility, then fall back to the first
        // embedded workbook (by extension signature) so older/variant archives still load.
        private static ZipArchiveEntry? FindWorkbookEntry(ZipArchive zip)
        {
            // The fixed name wins over any other workbook-like entry in the archive.
            var named = zip.GetEntry(WorkbookEntryName);
            if (named != null)
                return named;

            // Falls back to the first entry, in archive order, whose name passes the extension
            // check.
            return zip.Entries.FirstOrDefault(
                e => QubiCostIoLimits.HasWorkbookExtension(e.FullName));
        }

        // Validate the workbook sidecar path through the shared
        // QubiCostIoLimits contract (path-traversal containment + workbook extension).
        public static bool IsValidSidecarPath(string path)
            => QubiCostIoLimits.TryValidateSidecarPath(path, out _);

        /// <summary>
        /// Only returns a path if LoadProject already extracted a workbook for a project of the
        /// same file name. It uses the same folder and .xlsm naming.
        /// </summary>
        public static string? GetTempWorkbookPath(string qelPath)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "QEC");
            var name = Path.GetFileNameWithoutExtension(qelPath) + ".xlsm";
            var tempPath = Path.Combine(tempDir, name);
            return File.Exists(tempPath) ? tempPath : null;
        }
    }
}
