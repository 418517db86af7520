/*
 * Store contract for zona structure presets: list them all or by category, save one, and delete
 * one by id with a bool result.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using MileTo;

namespace MileTo;

public interface IZonaStructurePresetStore
{
    IReadOnlyList<ZonaStructurePreset> GetAllPresets();
    IReadOnlyList<ZonaStructurePreset> GetPresetsByCategory(string category);
    void SavePreset(ZonaStructurePreset preset);
    bool DeletePreset(string presetId);
}
