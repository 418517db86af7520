namespace MileTo.Wpf.Controls;

/// <summary>
/// Interfaz que la vista host implementa para la busqueda dentro de su grid.
/// </summary>
public interface IInGridSearchable
{
    /// <summary>Activa el modo busqueda.</summary>
    void OpenGridSearch();

    /// <summary>Navega a la siguiente (backward=false) o anterior (backward=true)
    /// coincidencia de fila.</summary>
    void StepGridSearch(bool backward);

    /// <summary>Cierra el modo busqueda.</summary>
    void CloseGridSearch();

    /// <summary>True cuando la busqueda inline esta activa.</summary>
    bool IsGridSearchOpen { get; }
}
