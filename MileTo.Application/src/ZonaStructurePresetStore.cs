/*
 * Keeps a JSON list of zone-structure presets in one file and merges a built-in factory set into
 * it. Every public call reloads the whole file through LoadFromDisk, changes the list in memory
 * and writes the whole list back through SaveToDisk, so no list is cached between calls. The
 * loadFailed field is set by each load, and GetAllPresets and SavePreset check it right after
 * loading so that a file that could not be read or parsed is not overwritten. Factory presets are
 * rebuilt by GetFactoryPresets on each call and matched to stored entries by Id or Name, ignoring
 * case.
 */
namespace MileTo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Almacén inteligente de estructuras de zonas WBS.
/// Carga y guarda presets estándar y personalizados en AppData local.
/// </summary>
public sealed class ZonaStructurePresetStore : IZonaStructurePresetStore
{
    /// <summary>
    /// One options instance serves both reading and writing: output is indented, and on reading
    /// property names match in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fixed at construction and never changed, so one store instance always reads and writes the
    /// same file.
    /// </summary>
    private readonly string presetsFilePath;

    /// <summary>
    /// Holds the outcome of the most recent LoadFromDisk call only, so it must be checked
    /// immediately after loading and before another load resets it.
    /// </summary>
    private bool loadFailed;

    public ZonaStructurePresetStore(string? customFilePath = null)
    {
        // A null, empty or whitespace-only path falls back to the default location; any other path
        // is used exactly as given, without trimming.
        if (!string.IsNullOrWhiteSpace(customFilePath))
        {
            this.presetsFilePath = customFilePath;
            return;
        }

        // Only the path is built here; the folder is created later by SaveToDisk on the first
        // write.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(appData, "MileTo", "Presets");
        this.presetsFilePath = Path.Combine(folder, "zona_structure_presets.json");
    }

    /// <summary>
    /// Reading can also write: the file is rewritten when it is missing or empty, or when factory
    /// presets are absent from it.
    /// </summary>
    public IReadOnlyList<ZonaStructurePreset> GetAllPresets()
    {
        var all = this.LoadFromDisk();
        if (this.loadFailed)
        {
            // The factory set is returned without saving, so the unreadable file on disk stays
            // unchanged.
            return GetFactoryPresets().ToList();
        }
        // An empty list covers a missing file and a file holding no presets, so in either of
        // those cases the whole file is rewritten with only the factory set.
        if (all.Count == 0)
        {
            all = GetFactoryPresets().ToList();
            this.SaveToDisk(all);
        }
        else
        {
            var factories = GetFactoryPresets().ToList();
            var changed = false;
            foreach (var fp in factories)
            {
                // A factory preset counts as present when any stored entry shares its Id or its
                // Name, ignoring case. A user preset named "Solar Farm", for example, therefore
                // also stands in for a factory preset with that name.
                if (!all.Any(p => string.Equals(p.Id, fp.Id, StringComparison.OrdinalIgnoreCase) || 
                                  string.Equals(p.Name, fp.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // Each missing preset goes to index 0 in enumeration order, so the missing
                    // ones end up at the front in reverse order. If the first two factory presets
                    // are both missing, the second one ends up ahead of the first.
                    all.Insert(0, fp);
                    changed = true;
                }
            }
            if (changed)
            {
                // The file is saved only when something was inserted, so a read of a complete file
                // does not rewrite it.
                this.SaveToDisk(all);
            }
        }

        return all;
    }

    public IReadOnlyList<ZonaStructurePreset> GetPresetsByCategory(string? category)
    {
        var all = this.GetAllPresets();
        if (string.IsNullOrWhiteSpace(category) || category.Equals("Todos", StringComparison.OrdinalIgnoreCase))
            return all;

        return all.Where(p => string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Inserts the preset or replaces an existing one, then writes the whole list back. A null
    /// preset is ignored.
    /// </summary>
    public void SavePreset(ZonaStructurePreset preset)
    {
        if (preset == null) return;

        var all = this.LoadFromDisk();
        // Returns without a signal, so the caller cannot tell that the preset was not stored.
        if (this.loadFailed) return;
        // FindIndex takes the first entry that matches either the Id or the Name, ignoring case. A
        // Name match skips factory entries, so a custom preset that has a factory name is added
        // instead of replacing it. An Id match replaces any entry, factory entries included.
        var idx = all.FindIndex(p => 
            string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase) || 
            (!p.IsFactory && string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase)));

        if (idx >= 0)
        {
            // The stored object is replaced as a whole, with no merging of fields. Any later
            // duplicates that also match are left in place.
            all[idx] = preset;
        }
        else
        {
            // New presets are appended, which places them after any factory presets that
            // GetAllPresets inserted at the front.
            all.Add(preset);
        }

        this.SaveToDisk(all);
    }

    /// <summary>
    /// Returns false for a blank id, for no match, and when the only matches are factory presets,
    /// which cannot be deleted. After a failed load the list is empty, so nothing is removed and
    /// the file is not written.
    /// </summary>
    public bool DeletePreset(string presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId)) return false;

        var all = this.LoadFromDisk();
        // RemoveAll drops every non-factory entry with that Id, so duplicates that share an Id are
        // all removed together.
        var removedCount = all.RemoveAll(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase) && !p.IsFactory);
        
        if (removedCount > 0)
        {
            this.SaveToDisk(all);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any read or parse error is swallowed, yields an empty list and sets loadFailed so that
    /// callers leave the existing file untouched.
    /// </summary>
    private List<ZonaStructurePreset> LoadFromDisk()
    {
        this.loadFailed = false;
        try
        {
            // A missing file, or a file holding the JSON literal null, gives an empty list with
            // loadFailed still false. GetAllPresets treats that result as a first run and writes
            // the factory set.
            if (File.Exists(this.presetsFilePath))
            {
                var json = File.ReadAllText(this.presetsFilePath);
                var parsed = JsonSerializer.Deserialize<List<ZonaStructurePreset>>(json, JsonOptions);
                if (parsed != null)
                {
                    return parsed;
                }
            }
        }
        catch
        {
            this.loadFailed = true;
        }

        return new List<ZonaStructurePreset>();
    }

    /// <summary>
    /// Replaces the whole file with the serialized list. Any error, including the directory
    /// creation, is swallowed, so callers cannot tell whether the write succeeded.
    /// </summary>
    private void SaveToDisk(List<ZonaStructurePreset> presets)
    {
        try
        {
            var dir = Path.GetDirectoryName(this.presetsFilePath);
            // For a bare file name such as "presets.json" the directory part is empty, so no
            // folder is created and the path resolves against the current working directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(presets, JsonOptions);
            File.WriteAllText(this.presetsFilePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An iterator that builds new preset objects on each enumeration, so changing a returned
    /// preset does not affect later calls. The fixed Ids are the keys that the GetAllPresets merge
    /// and DeletePreset rely on.
    /// </summary>
    public static IEnumerable<ZonaStructurePreset> GetFactoryPresets()
    {
        yield return new ZonaStructurePreset
        {
            Id = "factory_mineria_concentradora",
            Name = "Planta Minera Concentradora",
            Category = "Minería",
            Icon = "⛏️",
            Description = "Estructura WBS estándar para faenas mineras con molienda SAG, flotación, espesadores y salas eléctricas E-House.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Área 100 - Chancado Primario",
                "Área 110 - Stockpile & Correas",
                "Área 200 - Molienda SAG & Bolas",
                "Área 210 - Sala Eléctrica Molienda (E-House)",
                "Área 300 - Flotación Rougher & Reactivos",
                "Área 400 - Espesadores & Bombas Relave",
                "Área 800 - Truck Shop & Talleres",
                "S/E Principal Faena 110/23 kV"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_mineria_lixiviacion",
            Name = "Planta Hidrometalúrgica (SX-EW)",
            Category = "Minería",
            Icon = "⛏️",
            Description = "Zonas para plantas de lixiviación, piscinas de soluciones, extracción por solventes y nave de electroobtención.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Área Pilas de Lixiviación & Bombas",
                "Área Piscinas PLS / ILF",
                "Área Extracción por Solventes (SX)",
                "Nave Electroobtención (EW) & Celdas",
                "Patio de Cátodos & Despacho",
                "Sala Rectificadores CC & Transformadores",
                "Subestación Eléctrica Principal"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_solar_pmgd",
            Name = "Parque Solar Utility / PMGD (3-9 MW)",
            Category = "Solar",
            Icon = "☀️",
            Description = "Estructura para parques solares sobre suelo con seguidores (trackers), centros de transformación, SCADA y BESS.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Campo Solar - Strings Bloque 1",
                "Campo Solar - Strings Bloque 2",
                "Centro de Inversores & CT 01",
                "Centro de Inversores & CT 02",
                "Zanja Media Tensión & Red de Tierras",
                "Centro de Transformación & Enlace MT",
                "Sala de Control, SCADA & BESS",
                "Punto de Conexión a Red (Empalme MT)"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_solar_techo_ci",
            Name = "Techo Solar C&I (Autoconsumo / Net-Billing)",
            Category = "Solar",
            Icon = "☀️",
            Description = "Planta fotovoltaica en cubiertas industriales, bajada DC/AC, tablero de inyección general y monitoreo.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Arreglo Paneles - Cubierta Nave A",
                "Arreglo Paneles - Cubierta Nave B",
                "Inversores de Techo & Cajas String",
                "Canalización Troncal Bajada DC / AC",
                "Tablero General Inyección Solar (TGIS)",
                "Sistema Monitoreo & Medidor Bidireccional"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_industrial_logistica",
            Name = "Centro Logístico & Bodegas",
            Category = "Industrial",
            Icon = "🏭",
            Description = "Almacenes con racks, andenes de carga, pasarelas técnicas aéreas, sala de carga de baterías y bombas RCI.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Nave Almacenamiento & Racks",
                "Zona Muelles & Andenes de Carga",
                "Pasarelas Técnicas & Alumbrado Alto",
                "Sala Carga Baterías (Grúas)",
                "Sala Bombas RCI & Estanque",
                "Subestación & Grupo Electrógeno",
                "Oficinas de Despacho & Control"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_industrial_manufactura",
            Name = "Planta de Procesos & Manufactura",
            Category = "Industrial",
            Icon = "🏭",
            Description = "Instalaciones fabriles con líneas de envasado, cámaras de frío, salas de fuerza CCM, compresores y calderas.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Recepción Materias Primas",
                "Línea de Proceso 1 (Elaboración)",
                "Línea de Proceso 2 (Envasado)",
                "Cámaras de Frío & Refrigeración",
                "Sala de Fuerza & CCM Principal",
                "Sala de Compresores & Calderas",
                "Taller de Mantención Eléctrica"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_edificio_residencial",
            Name = "Edificio Residencial (2 Sub + 12 Pisos)",
            Category = "Edificación",
            Icon = "🏢",
            Description = "Torre habitacional con subterráneos, hall de acceso, pisos tipo habitacionales, azotea y sala técnica.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Subterráneo 2",
                "Subterráneo 1",
                "Piso 1 - Hall & Accesos",
                "Piso 2 al 6 (Pisos Bajos)",
                "Piso 7 al 12 (Pisos Altos)",
                "Azotea, Calderas & Bombas",
                "Sala Tableros Generales & Grupo"
            }
        };

        yield return new ZonaStructurePreset
        {
            Id = "factory_hospital_clinica",
            Name = "Hospital & Centro de Alta Complejidad",
            Category = "Hospitalario",
            Icon = "🏥",
            Description = "Distribución hospitalaria con pabellones quirúrgicos (red aislada IT), UCI crítica, urgencias y central técnica.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Urgencias & Diagnóstico por Imágenes",
                "Pabellones Quirúrgicos (Zona Crítica IT)",
                "UCI / UTI Adulto & Pediátrico (UPS)",
                "Hospitalización & Recuperación",
                "Laboratorios & Farmacia Central",
                "Central Térmica & S/E Emergencia"
            }
        };

        // Each Category value here, such as "Subestaciones", is what GetPresetsByCategory compares
        // against, ignoring letter case.
        yield return new ZonaStructurePreset
        {
            Id = "factory_subestacion_mt_at",
            Name = "Subestación MT/AT (66/23 kV)",
            Category = "Subestaciones",
            Icon = "⚡",
            Description = "Patio de alta tensión, transformadores de poder, sala de celdas switchgear MT, protecciones SCADA y banco de baterías.",
            IsFactory = true,
            Zonas = new List<string>
            {
                "Patio de Conexión AT 66 kV",
                "Transformador de Poder Principal",
                "Sala de Celdas MT (Switchgear 23 kV)",
                "Sala de Control, Protecciones & SCADA",
                "Banco Baterías & Servicios Auxiliares CC",
                "Malla de Puesta a Tierra Principal"
            }
        };
    }
}
