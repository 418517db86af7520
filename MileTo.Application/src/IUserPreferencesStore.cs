using System;

namespace MileTo;

/// <summary>
/// Loads and saves user preferences to the file at PreferencesFilePath.
/// </summary>
public interface IUserPreferencesStore
{
    string PreferencesFilePath { get; }
    UserPreferences Load();
    /// <summary>
    /// Saves go to PreferencesFilePath, which tests may redirect.
    /// </summary>
    void Save(UserPreferences prefs);
    
    /// <summary>
    /// Permite anular temporalmente la ruta del archivo de preferencias durante los tests unitarios.
    /// </summary>
    IDisposable UsePreferencesFilePathForTests(string path);

}
