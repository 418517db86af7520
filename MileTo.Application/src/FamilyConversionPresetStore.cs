/*
 * Keeps the user's family conversion presets as one indented JSON array in a single file, and
 * always adds the built-in factory presets to it. Each public method reads the whole file, changes
 * the list in memory and writes the whole list back, without caching anything between calls. The
 * lastLoadFailed flag links the two steps: every load resets it, a load that throws sets it, and a
 * save does nothing while it is set. Each public operation must therefore load before it saves, so
 * a file that could not be read is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MileTo;

/// <summary>
/// Gestiona la persistencia y carga de los presets de conversión de familias guardados por el usuario.
/// </summary>
public sealed class FamilyConversionPresetStore : IFamilyConversionPresetStore
{
    /// <summary>
    /// Fixed at construction, so every load and save of this instance uses the same file.
    /// </summary>
    private readonly string presetsFilePath;
    /// <summary>
    /// Holds the result of the most recent LoadFromDisk only. It is true just when that read or
    /// parse threw an exception.
    /// </summary>
    private bool lastLoadFailed;

    /// <summary>
    /// A null, empty or whitespace-only path falls through to the default location.
    /// </summary>
    public FamilyConversionPresetStore(string? customFilePath = null)
    {
        if (!string.IsNullOrWhiteSpace(customFilePath))
        {
            presetsFilePath = customFilePath;
            return;
        }

        // The default path is LocalApplicationData\MileTo\Presets\family_conversion_presets.json.
        // The folder is not created here; SaveToDisk creates it on the first write.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "MileTo", "Presets");
        presetsFilePath = Path.Combine(folder, "family_conversion_presets.json");
    }

    /// <summary>
    /// Reading can write: a missing or empty file is replaced by the factory set, and missing
    /// factory ids are appended and saved. An unreadable file is left untouched.
    /// </summary>
    public IReadOnlyList<FamilyConversionPreset> GetAllPresets()
    {
        var userPresets = LoadFromDisk();
        // The factory presets are built fresh on every call, and this list is materialized once.
        // The same instances are then appended, saved and returned.
        var factoryPresets = GetFactoryPresets().ToList();

        // Si no hay presets guardados en disco, inicializamos con los de fábrica
        if (userPresets.Count == 0)
        {
            // If the file was unreadable, SaveToDisk skips the write, but the caller still gets
            // the factory list.
            userPresets = factoryPresets;
            SaveToDisk(userPresets);
        }
        else
        {
            // Asegurar que los presets de fábrica siempre estén presentes en la lista combinada
            bool wasAppended = false;
            foreach (var factory in factoryPresets)
            {
                // Presence is checked by Id only, ignoring case. A stored preset that keeps a
                // factory Id stays as the user left it and is not refreshed. A user preset with
                // the same Name but a different Id does not stop the factory one being added.
                if (!userPresets.Any(p => string.Equals(p.Id, factory.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    userPresets.Add(factory);
                    wasAppended = true;
                }
            }

            // The file is written only when at least one factory preset was added. A list that is
            // already complete causes no write.
            if (wasAppended)
            {
                SaveToDisk(userPresets);
            }
        }

        // The caller gets the mutable working list. Each call reads the disk again, so later
        // changes to the file show up on the next call.
        return userPresets;
    }

    public void SavePreset(FamilyConversionPreset preset)
    {
        // A null preset is ignored silently, without an error or a write.
        if (preset == null) return;

        // If this load throws, the list is empty and lastLoadFailed blocks the write, so the
        // preset is not stored. If the file is just missing or empty, the stored list becomes only
        // this preset; GetAllPresets appends the factory presets on its next call.
        var presets = LoadFromDisk();
        // The first entry that matches by Id or by Name, ignoring case, is replaced in place. For
        // example, saving a new-Id preset named "Bticino Magic ➔ Bticino Matix" overwrites the
        // stored factory entry, IsFactory flag included. Any later entries that also match are
        // kept.
        var existingIdx = presets.FindIndex(p => string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));

        if (existingIdx >= 0)
        {
            presets[existingIdx] = preset;
        }
        else
        {
            presets.Add(preset);
        }

        SaveToDisk(presets);
    }

    public bool DeletePreset(string presetId)
    {
        // A blank id returns false without reading the file.
        if (string.IsNullOrWhiteSpace(presetId)) return false;

        var presets = LoadFromDisk();
        // Every non-factory entry with this Id is removed, and entries whose stored IsFactory is
        // true are kept. A factory-id entry saved with IsFactory false can be deleted, and
        // GetAllPresets then adds the factory version back.
        var removed = presets.RemoveAll(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase) && !p.IsFactory);

        // Nothing is written when nothing matched. An unreadable file also lands here, because it
        // loads as an empty list.
        if (removed > 0)
        {
            SaveToDisk(presets);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Missing file, bad JSON, read errors, "null" or an empty array all yield a new empty list,
    /// which callers treat as "no saved presets"; bad JSON and read errors also block saving
    /// until the next successful load.
    /// </summary>
    private List<FamilyConversionPreset> LoadFromDisk()
    {
        // Reset on every load, so one failed read does not block saves after the file becomes
        // readable again.
        lastLoadFailed = false;
        try
        {
            if (File.Exists(presetsFilePath))
            {
                var json = File.ReadAllText(presetsFilePath);
                var loaded = JsonSerializer.Deserialize<List<FamilyConversionPreset>>(json, JsonOptions);
                // The JSON text "null" and an empty array both fall through to the new empty list.
                if (loaded != null && loaded.Count > 0)
                {
                    return loaded;
                }
            }
        }
        catch
        {
            // Only thrown errors set the flag. A missing file or an empty array leaves saving
            // allowed.
            lastLoadFailed = true;
        }

        return new List<FamilyConversionPreset>();
    }

    private void SaveToDisk(List<FamilyConversionPreset> presets)
    {
        // Skipping the write keeps a file that failed to parse from being replaced by a partial or
        // default list.
        if (lastLoadFailed) return;

        try
        {
            var dir = Path.GetDirectoryName(presetsFilePath);
            // GetDirectoryName gives an empty or null value for a bare file name. No folder is
            // created then, and the file is written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(presets, JsonOptions);
            // Any IO error while creating the folder or writing the file is caught and discarded,
            // so callers get no sign that the write failed.
            File.WriteAllText(presetsFilePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An iterator that builds six new presets, each with a new dictionary, on every enumeration.
    /// Their fixed Ids and IsFactory = true are what GetAllPresets and DeletePreset look for.
    /// </summary>
    public static IEnumerable<FamilyConversionPreset> GetFactoryPresets()
    {
        // 1. Bticino Magic ➔ Bticino Matix
        yield return new FamilyConversionPreset
        {
            Id = "factory_magic_to_matix",
            Name = "Bticino Magic ➔ Bticino Matix",
            Description = "Sustituye la línea clásica Magic por la serie modular Matix de Bticino",
            SourcePrefix = "magic",
            TargetPrefix = "matix",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["magic9/12"] = "matix9/12",
                ["magic9/15"] = "matix9/15",
                ["magic9/24"] = "matix9/24",
                ["magices16"] = "matixes16",
                ["magic503"] = "matix503",
                ["magic504"] = "matix504",
                ["INT 9/12 MAGIC"] = "INT 9/12 MATIX",
                ["INT 9/15 MAGIC"] = "INT 9/15 MATIX",
                ["INT 9/24 MAGIC"] = "INT 9/24 MATIX",
                ["ENCHUFE MAGIC"] = "ENCHUFE MATIX",
                ["PLACA MAGIC"] = "PLACA MATIX"
            }
        };

        // 2. Canalización PVC ➔ Conduit PVCLH
        yield return new FamilyConversionPreset
        {
            Id = "factory_pvc_to_pvclh",
            Name = "Canalización PVC ➔ Conduit PVCLH",
            Description = "Reemplaza tuberías y accesorios de PVC tradicional por Conduit PVCLH",
            SourcePrefix = "PVC",
            TargetPrefix = "PVCLH",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PVC-16"] = "PVCLH-16",
                ["PVC-20"] = "PVCLH-20",
                ["PVC-25"] = "PVCLH-25",
                ["PVC-32"] = "PVCLH-32",
                ["PVC-40"] = "PVCLH-40",
                ["PVC-50"] = "PVCLH-50",
                ["PVC 16MM"] = "PVCLH 16MM",
                ["PVC 20MM"] = "PVCLH 20MM",
                ["PVC 25MM"] = "PVCLH 25MM",
                ["PVC 32MM"] = "PVCLH 32MM",
                ["PVC 40MM"] = "PVCLH 40MM",
                ["PVC 50MM"] = "PVCLH 50MM",
                ["TUBERIA PVC 16MM"] = "TUBERIA PVCLH 16MM",
                ["TUBERIA PVC 20MM"] = "TUBERIA PVCLH 20MM",
                ["TUBERIA PVC 25MM"] = "TUBERIA PVCLH 25MM",
                ["TUBERIA PVC 32MM"] = "TUBERIA PVCLH 32MM",
                ["CURVA-PVC-20"] = "CURVA-PVCLH-20",
                ["CURVA-PVC-25"] = "CURVA-PVCLH-25",
                ["UNION-PVC-20"] = "UNION-PVCLH-20",
                ["UNION-PVC-25"] = "UNION-PVCLH-25",
                ["PVC"] = "PVCLH"
            }
        };

        // 3. Bticino Magic ➔ Bticino Sinthesi
        yield return new FamilyConversionPreset
        {
            Id = "factory_magic_to_sinthesi",
            Name = "Bticino Magic ➔ Bticino Sinthesi",
            Description = "Convierte artefactos de la línea Magic a la moderna línea modular Sinthesi",
            SourcePrefix = "magic",
            TargetPrefix = "s179/",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["magic9/12"] = "s179/12",
                ["magic9/15"] = "s179/15",
                ["magic9/24"] = "s179/24",
                ["magices16"] = "s179/es16",
                ["magic503"] = "s179/503",
                ["magic504"] = "s179/504"
            }
        };

        // 4. Canalización PVC ➔ Conduit CLH (RIC 04)
        yield return new FamilyConversionPreset
        {
            Id = "factory_pvc_to_clh",
            Name = "Canalización PVC ➔ Conduit Libre de Halógenos (RIC N°04)",
            Description = "Actualiza tuberías y curvas de PVC tradicional a Conduit Libre de Halógenos bajo normativa SEC",
            SourcePrefix = "PVC-",
            TargetPrefix = "CLH-",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PVC-16"] = "CLH-16",
                ["PVC-20"] = "CLH-20",
                ["PVC-25"] = "CLH-25",
                ["PVC-32"] = "CLH-32",
                ["PVC-40"] = "CLH-40",
                ["PVC-50"] = "CLH-50",
                ["CURVA-PVC-20"] = "CURVA-CLH-20",
                ["CURVA-PVC-25"] = "CURVA-CLH-25",
                ["UNION-PVC-20"] = "UNION-CLH-20",
                ["UNION-PVC-25"] = "UNION-CLH-25"
            }
        };

        // 5. Conductor Tradicional EVA / NYA ➔ Cable H07Z1-K (Libre de Halógenos)
        yield return new FamilyConversionPreset
        {
            Id = "factory_eva_to_h07z1k",
            Name = "Conductor Tradicional EVA / NYA ➔ Cable H07Z1-K",
            Description = "Sustituye cables termoplásticos convencionales por conductores extra-deslizantes libres de halógenos",
            SourcePrefix = "EVA-",
            TargetPrefix = "H07Z1-K-",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["EVA-1.5"] = "H07Z1-K-1.5",
                ["EVA-2.5"] = "H07Z1-K-2.5",
                ["EVA-4.0"] = "H07Z1-K-4.0",
                ["EVA-6.0"] = "H07Z1-K-6.0",
                ["EVA-10.0"] = "H07Z1-K-10.0",
                ["NYA-1.5"] = "H07Z1-K-1.5",
                ["NYA-2.5"] = "H07Z1-K-2.5"
            }
        };

        // 6. Bticino Magic ➔ Schneider Orion
        yield return new FamilyConversionPreset
        {
            Id = "factory_magic_to_orion",
            Name = "Bticino Magic ➔ Schneider Orion",
            Description = "Sustituye módulos tradicionales por la serie Schneider Orion",
            SourcePrefix = "magic",
            TargetPrefix = "S70",
            IsFactory = true,
            ItemOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["magic9/12"] = "S70110104",
                ["magic9/15"] = "S70110204",
                ["magices16"] = "S70111204"
            }
        };
    }

    /// <summary>
    /// Shared by load and save. PropertyNameCaseInsensitive lets JSON property names bind whatever
    /// their letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
