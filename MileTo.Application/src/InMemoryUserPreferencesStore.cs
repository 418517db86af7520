/*
 * Holds preferences in a field instead of a file, so Load returns the instance last saved, not a
 * copy.
 */
namespace MileTo;

public sealed class InMemoryUserPreferencesStore : IUserPreferencesStore
{
    private UserPreferences _prefs;

    public InMemoryUserPreferencesStore(UserPreferences? initial = null)
    {
        _prefs = initial ?? new UserPreferences();
    }

    public string PreferencesFilePath => ":memory:";

    public UserPreferences Load() => _prefs;

    /// <summary>
    /// A null argument is swapped for defaults, as in the constructor, so Load never returns null.
    /// </summary>
    public void Save(UserPreferences prefs) => _prefs = prefs ?? new UserPreferences();

    public IDisposable UsePreferencesFilePathForTests(string path) => new NoopDisposable();

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose() { }
    }
}
