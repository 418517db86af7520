/*
 * Builds the project's list of material families by merging standard families, families created in
 * the project and price-bank categories, then tags each one with its origin and its material
 * count. The list is shown through a collection view that is filtered by an origin chip and by
 * search text. Each change (create, rename, delete, restore) edits ProjectInfo, materials and
 * cubicacion rows and marks the session dirty. It then rebuilds the list with CargarFamilias and,
 * last, calls onCatalogModified. Families are matched everywhere by ClaveCanonica with a
 * case-insensitive comparison, so names that map to the same key count as one family.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Gestor de familias para WPF. Equivalente XAML sobre <see cref="BudgetProjectSession"/> y el mismo catálogo
/// que la pestaña Costo y la cubicación.
/// </summary>
public sealed class GestionFamiliasViewModel : ViewModelBase
{
    private readonly BudgetProjectSession session;
    private readonly IPriceBankStore? priceBankStore;
    /// <summary>
    /// Called at the end of each successful change, after the list has been rebuilt.
    /// </summary>
    private readonly Action onCatalogModified;
    private FamiliaOrigenFiltro filtroOrigen = FamiliaOrigenFiltro.Todas;
    /// <summary>
    /// Takes a title, a message and a flag, and returns whether the user agreed. Deletion passes
    /// true and restore passes false; when null is given, the constructor falls back to
    /// WpfDialogService.
    /// </summary>
    private readonly Func<string, string, bool, bool> confirmFn;
    private readonly Action<string, string> infoFn;

    public ObservableCollection<GestionFamiliaItemVm> Familias { get; } = new();
    public System.ComponentModel.ICollectionView FilteredFamilias { get; }

    public FamiliaOrigenFiltro FiltroOrigen
    {
        get => filtroOrigen;
        set
        {
            // The four bool chip properties are derived from filtroOrigen, so each one must be
            // raised whenever the filter changes or the bound chips stay stale.
            if (SetProperty(ref filtroOrigen, value))
            {
                FilteredFamilias.Refresh();
                OnPropertyChanged(nameof(FiltroTodasSelected));
                OnPropertyChanged(nameof(FiltroCreadasSelected));
                OnPropertyChanged(nameof(FiltroListaPreciosSelected));
                OnPropertyChanged(nameof(FiltroEstandarSelected));
            }
        }
    }

    /// <summary>
    /// Each chip setter only acts on true. Setting false is ignored, so a chip being unchecked
    /// while another is checked cannot reset the filter.
    /// </summary>
    public bool FiltroTodasSelected { get => filtroOrigen == FamiliaOrigenFiltro.Todas; set { if (value) FiltroOrigen = FamiliaOrigenFiltro.Todas; } }
    public bool FiltroCreadasSelected { get => filtroOrigen == FamiliaOrigenFiltro.Creadas; set { if (value) FiltroOrigen = FamiliaOrigenFiltro.Creadas; } }
    public bool FiltroListaPreciosSelected { get => filtroOrigen == FamiliaOrigenFiltro.ListaPrecios; set { if (value) FiltroOrigen = FamiliaOrigenFiltro.ListaPrecios; } }
    public bool FiltroEstandarSelected { get => filtroOrigen == FamiliaOrigenFiltro.Estandar; set { if (value) FiltroOrigen = FamiliaOrigenFiltro.Estandar; } }

    private string searchText = "";
    public string SearchText
    {
        get => searchText;
        set
        {
            if (SetProperty(ref searchText, value))
            {
                // Refresh re-runs FilterPredicate over every item on each keystroke.
                FilteredFamilias.Refresh();
            }
        }
    }

    private string nuevaFamiliaNombre = "";
    public string NuevaFamiliaNombre
    {
        get => nuevaFamiliaNombre;
        set => SetProperty(ref nuevaFamiliaNombre, value);
    }

    private string statusMessage = "";
    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    // KPIs de cabecera
    public int TotalFamilias => Familias.Count;
    /// <summary>
    /// These counts are recomputed on each read and raise no change events themselves;
    /// CargarFamilias raises them after each rebuild.
    /// </summary>
    public int FamiliasEnUsoCount => Familias.Count(f => f.EnUso);
    public int FamiliasCreadasCount => Familias.Count(f => f.EsPersonalizada);
    public int FamiliasListaPreciosCount => Familias.Count(f => f.VieneDeListaPrecios);
    /// <summary>
    /// Counts the raw hidden entries in ProjectInfo rather than items in Familias, and gives 0 when
    /// the list is null.
    /// </summary>
    public int FamiliasOcultasCount => session.ProjectInfo.FamiliasOcultas?.Count ?? 0;
    public bool HayFamiliasOcultas => FamiliasOcultasCount > 0;

    public System.Windows.Input.ICommand CrearFamiliaCommand { get; }
    public System.Windows.Input.ICommand IniciarEdicionCommand { get; }
    public System.Windows.Input.ICommand GuardarEdicionCommand { get; }
    public System.Windows.Input.ICommand CancelarEdicionCommand { get; }
    public System.Windows.Input.ICommand EliminarFamiliaCommand { get; }
    public System.Windows.Input.ICommand RestaurarEstandarCommand { get; }

    public GestionFamiliasViewModel(
        BudgetProjectSession session, 
        IPriceBankStore? priceBankStore, 
        Action onCatalogModified,
        Func<string, string, bool, bool>? confirmFn = null,
        Action<string, string>? infoFn = null)
    {
        this.session = session;
        this.priceBankStore = priceBankStore;
        this.onCatalogModified = onCatalogModified;
        this.confirmFn = confirmFn ?? ((t, m, w) => WpfDialogService.Confirm(t, m, w));
        this.infoFn = infoFn ?? ((t, m) => WpfDialogService.Info(t, m));

        // GetDefaultView returns the shared default view of Familias, so setting Filter here
        // affects every binding that uses that default view.
        FilteredFamilias = System.Windows.Data.CollectionViewSource.GetDefaultView(Familias);
        FilteredFamilias.Filter = FilterPredicate;

        CrearFamiliaCommand = new RelayCommand(CrearFamilia);
        IniciarEdicionCommand = new RelayCommand<GestionFamiliaItemVm>(IniciarEdicion);
        GuardarEdicionCommand = new RelayCommand<GestionFamiliaItemVm>(GuardarEdicion);
        CancelarEdicionCommand = new RelayCommand<GestionFamiliaItemVm>(CancelarEdicion);
        EliminarFamiliaCommand = new RelayCommand<GestionFamiliaItemVm>(EliminarFamilia);
        RestaurarEstandarCommand = new RelayCommand(RestaurarEstandar);

        // Runs last because CargarFamilias calls Refresh on FilteredFamilias, which must already
        // exist.
        CargarFamilias();
    }

    private bool FilterPredicate(object obj)
    {
        // Todas has no case in the switch, so it lets every item through to the text filter.
        if (obj is not GestionFamiliaItemVm item) return false;

        // Filtro de chips
        switch (filtroOrigen)
        {
            case FamiliaOrigenFiltro.Creadas:
                if (!item.EsPersonalizada) return false;
                break;
            case FamiliaOrigenFiltro.ListaPrecios:
                if (!item.VieneDeListaPrecios) return false;
                break;
            case FamiliaOrigenFiltro.Estandar:
                if (!item.EsEstandar) return false;
                break;
        }

        // Filtro de texto
        if (string.IsNullOrWhiteSpace(searchText)) return true;
        // The search text is trimmed and then matched as a case-insensitive substring against the
        // name, prefix and type label. For example, "  cab " keeps an item named "Cables".
        var txt = searchText.Trim();
        return item.Nombre.Contains(txt, StringComparison.OrdinalIgnoreCase)
               || item.PrefijoSugerido.Contains(txt, StringComparison.OrdinalIgnoreCase)
               || item.TipoLabel.Contains(txt, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refresca localmente la colección a partir de la sesión y del catálogo.
    /// </summary>
    public void CargarFamilias()
    {
        // Clears and refills the same collection instance, so the view and its filter stay
        // attached.
        Familias.Clear();
        var categoriasMateriales = session.Materiales;
        // Counts materials per canonical key; for example, three materials whose categories share
        // one key give a count of 3. Blank categories and empty keys are skipped.
        var conteoMaterialesPorClave = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in categoriasMateriales)
        {
            if (string.IsNullOrWhiteSpace(m.Categoria)) continue;
            var clave = ElectricalFamilyCatalog.ClaveCanonica(m.Categoria);
            if (string.IsNullOrEmpty(clave)) continue;
            conteoMaterialesPorClave[clave] = conteoMaterialesPorClave.TryGetValue(clave, out var c) ? c + 1 : 1;
        }

        // When there is no price bank this is an empty list. The raw names go to
        // CombinarFamiliasConOcultas, and their keys are used only for tagging.
        var categoriasListaPrecios = priceBankStore?.GetAll().Select(e => e.Categoria).ToList() ?? [];
        var familiasEnListaPreciosClaves = new HashSet<string>(
            categoriasListaPrecios.Where(c => !string.IsNullOrWhiteSpace(c)).Select(ElectricalFamilyCatalog.ClaveCanonica),
            StringComparer.OrdinalIgnoreCase);

        var customClaves = new HashSet<string>(
            (session.ProjectInfo.FamiliasPersonalizadas ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Select(ElectricalFamilyCatalog.ClaveCanonica),
            StringComparer.OrdinalIgnoreCase);

        var ocultas = session.ProjectInfo.FamiliasOcultas;
        var nombresCombinados = ElectricalFamilyCatalog.CombinarFamiliasConOcultas(
            ocultas,
            (session.ProjectInfo.FamiliasPersonalizadas ?? Enumerable.Empty<string>()), 
            categoriasListaPrecios);

        var estandarPorClave = new HashSet<string>(ElectricalFamilyCatalog.FamiliasEstandar.Select(ElectricalFamilyCatalog.ClaveCanonica), StringComparer.OrdinalIgnoreCase);

        // The three origin flags are independent, so one family can be both standard and from the
        // price list. The chip counts can therefore overlap and need not add up to TotalFamilias.
        foreach (var nombre in nombresCombinados)
        {
            var clave = ElectricalFamilyCatalog.ClaveCanonica(nombre);
            bool esEstandar = estandarPorClave.Contains(clave);
            bool esPersonalizada = customClaves.Contains(clave);
            bool vieneDeLista = familiasEnListaPreciosClaves.Contains(clave);

            int cnt = conteoMaterialesPorClave.TryGetValue(clave, out var x) ? x : 0;
            string prefijo = MaterialCodeGenerator.Prefijo(nombre, "");
            decimal factor = session.GetFamilyPresentationFactor(nombre);
            // For example, a factor of 1.5 gives "1.50×" in an en-US culture or "1,50×" with a
            // comma decimal separator.
            string factorStr = factor.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + "×";

            Familias.Add(new GestionFamiliaItemVm(nombre, clave, esEstandar, esPersonalizada, vieneDeLista, cnt, prefijo, factorStr));
        }
        
        FilteredFamilias.Refresh();
        OnPropertyChanged(nameof(TotalFamilias));
        OnPropertyChanged(nameof(FamiliasEnUsoCount));
        OnPropertyChanged(nameof(FamiliasCreadasCount));
        OnPropertyChanged(nameof(FamiliasListaPreciosCount));
        OnPropertyChanged(nameof(FamiliasOcultasCount));
        OnPropertyChanged(nameof(HayFamiliasOcultas));
    }

    // ── Lógica de Comandos ──

    private void CrearFamilia()
    {
        // NuevaFamiliaNombre is guarded against null and trimmed, and the trimmed text is the name
        // stored.
        var nombre = (NuevaFamiliaNombre ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            StatusMessage = "Escribe el nombre de la familia para crearla.";
            return;
        }

        var clave = ElectricalFamilyCatalog.ClaveCanonica(nombre);
        // A name whose canonical key is empty is rejected even if it has visible text.
        if (string.IsNullOrEmpty(clave))
        {
            StatusMessage = "El nombre de la familia no es válido.";
            return;
        }

        // Verificar si ya existe
        var existente = Familias.FirstOrDefault(f => string.Equals(f.ClaveCanonica, clave, StringComparison.OrdinalIgnoreCase));
        if (existente != null)
        {
            infoFn("Familia existente", $"Ya existe una familia activa con ese nombre o sinónimo («{existente.Nombre}»).");
            return;
        }

        // Reactivar si estaba oculta
        var info = session.ProjectInfo;
        info.FamiliasOcultas ??= new List<string>();
        // Creating a family whose key matches a hidden standard family removes it from the hidden
        // list, so that family comes back.
        info.FamiliasOcultas.RemoveAll(o => string.Equals(ElectricalFamilyCatalog.ClaveCanonica(o), clave, StringComparison.OrdinalIgnoreCase));

        // Registrar en personalizadas
        info.FamiliasPersonalizadas ??= new List<string>();
        // The name is added only if no entry with the same key is already there, which stops
        // repeated creates from piling up entries.
        if (!info.FamiliasPersonalizadas.Any(p => string.Equals(ElectricalFamilyCatalog.ClaveCanonica(p), clave, StringComparison.OrdinalIgnoreCase)))
        {
            info.FamiliasPersonalizadas.Add(nombre);
        }

        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        NuevaFamiliaNombre = "";
        StatusMessage = $"Familia «{nombre}» creada exitosamente.";
        CargarFamilias();
        onCatalogModified();
    }

    /// <summary>
    /// Only one item can be in edit mode at a time. Other items are switched off without saving
    /// their NombreEditado.
    /// </summary>
    private void IniciarEdicion(GestionFamiliaItemVm? item)
    {
        if (item is null) return;

        // Desactivar edición en otros
        foreach (var f in Familias)
        {
            if (f.EnEdicion && f != item)
            {
                f.EnEdicion = false;
            }
        }

        item.NombreEditado = item.Nombre;
        item.EnEdicion = true;
    }

    private void CancelarEdicion(GestionFamiliaItemVm? item)
    {
        if (item is null) return;
        // Resets the edit text so the next edit starts from the current name.
        item.NombreEditado = item.Nombre;
        item.EnEdicion = false;
    }

    private void GuardarEdicion(GestionFamiliaItemVm? item)
    {
        if (item is null) return;

        var nombreNuevo = (item.NombreEditado ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nombreNuevo))
        {
            infoFn("Nombre requerido", "El nombre de la familia no puede estar vacío.");
            return;
        }

        // The comparison is ordinal, so a case-only change such as "cable" to "Cable" still goes
        // on to rename.
        if (string.Equals(nombreNuevo, item.Nombre, StringComparison.Ordinal))
        {
            item.EnEdicion = false;
            return;
        }

        var claveNueva = ElectricalFamilyCatalog.ClaveCanonica(nombreNuevo);
        // Verificar conflicto
        var conflicto = Familias.FirstOrDefault(f => f != item && string.Equals(f.ClaveCanonica, claveNueva, StringComparison.OrdinalIgnoreCase));
        if (conflicto != null)
        {
            infoFn("Nombre duplicado", $"Ya existe otra familia con el nombre «{conflicto.Nombre}».");
            return;
        }

        // Rename
        var claveAnterior = item.ClaveCanonica;
        int cambiados = 0;
        // Only materials are counted for the status message; cubicacion rows are rewritten but not
        // counted.
        foreach (var m in session.Materiales)
        {
            if (string.Equals(ElectricalFamilyCatalog.ClaveCanonica(m.Categoria), claveAnterior, StringComparison.OrdinalIgnoreCase))
            {
                m.Categoria = nombreNuevo;
                cambiados++;
            }
        }

        foreach (var r in session.Data.Cubicacion ?? Enumerable.Empty<CubicacionRow>())
        {
            if (string.Equals(ElectricalFamilyCatalog.ClaveCanonica(r.Categoria), claveAnterior, StringComparison.OrdinalIgnoreCase))
            {
                r.Categoria = nombreNuevo;
            }
        }

        var info = session.ProjectInfo;
        info.FamiliasPersonalizadas ??= new List<string>();
        // The new name is always added to FamiliasPersonalizadas, so after the rebuild a renamed
        // standard or price-list family is also tagged as created.
        info.FamiliasPersonalizadas.RemoveAll(p => string.Equals(ElectricalFamilyCatalog.ClaveCanonica(p), claveAnterior, StringComparison.OrdinalIgnoreCase));
        info.FamiliasPersonalizadas.Add(nombreNuevo);

        // Migración de asignación de precio si existía
        if (info.FamiliasPrecioAsignadas is not null && info.FamiliasPrecioAsignadas.TryGetValue(claveAnterior, out var catPrecio))
        {
            info.FamiliasPrecioAsignadas.Remove(claveAnterior);
            info.FamiliasPrecioAsignadas[claveNueva] = catPrecio ?? "";
        }

        // The sync calls come after all category rewrites and after marking Materiales,
        // ProjectInfo and Cubicacion dirty.
        session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.ProjectInfo, ProjectDirtyScope.Cubicacion);
        session.SyncCubicacionPricesFromMateriales();
        session.SyncCubicacionGgUtFactorsFromVariables();

        StatusMessage = cambiados > 0
            ? $"Familia renombrada a «{nombreNuevo}». Se actualizaron {cambiados} materiales."
            : $"Familia renombrada a «{nombreNuevo}».";

        item.EnEdicion = false;
        CargarFamilias();
        onCatalogModified();
    }

    private void EliminarFamilia(GestionFamiliaItemVm? item)
    {
        if (item is null) return;

        // Confirmation is asked only when materials use the family; a family with no materials is
        // deleted straight away.
        if (item.MaterialesCount > 0)
        {
            var confirmMsg = $"La familia «{item.Nombre}» tiene {item.MaterialesCountLabel} en este presupuesto.\n\n" +
                             "Si la eliminas, esos materiales quedarán desvinculados (categoría «General») y la familia dejará de figurar en el catálogo.\n\n" +
                             "¿Deseas continuar con la eliminación?";

            if (!confirmFn("Eliminar familia con materiales", confirmMsg, true))
            {
                return;
            }

            foreach (var m in session.Materiales)
            {
                if (string.Equals(ElectricalFamilyCatalog.ClaveCanonica(m.Categoria), item.ClaveCanonica, StringComparison.OrdinalIgnoreCase))
                {
                    m.Categoria = "General";
                }
            }

            // Cubicacion rows are moved to "General" only inside this branch, that is, only when
            // MaterialesCount is above zero.
            foreach (var r in session.Data.Cubicacion ?? Enumerable.Empty<CubicacionRow>())
            {
                if (string.Equals(ElectricalFamilyCatalog.ClaveCanonica(r.Categoria), item.ClaveCanonica, StringComparison.OrdinalIgnoreCase))
                {
                    r.Categoria = "General";
                }
            }

            session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion);
        }

        var info = session.ProjectInfo;

        // A standard family is hidden by adding its name to FamiliasOcultas, with duplicates by
        // key avoided.
        if (item.EsEstandar)
        {
            info.FamiliasOcultas ??= new List<string>();
            if (!info.FamiliasOcultas.Any(o => string.Equals(ElectricalFamilyCatalog.ClaveCanonica(o), item.ClaveCanonica, StringComparison.OrdinalIgnoreCase)))
            {
                info.FamiliasOcultas.Add(item.Nombre);
            }
        }

        info.FamiliasPersonalizadas ??= new List<string>();
        // The family is removed from FamiliasPersonalizadas whatever its origin, and any price
        // assignment under its key is dropped.
        info.FamiliasPersonalizadas.RemoveAll(p => string.Equals(ElectricalFamilyCatalog.ClaveCanonica(p), item.ClaveCanonica, StringComparison.OrdinalIgnoreCase));

        info.FamiliasPrecioAsignadas?.Remove(item.ClaveCanonica);

        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        session.SyncCubicacionPricesFromMateriales();
        session.SyncCubicacionGgUtFactorsFromVariables();

        StatusMessage = $"Familia «{item.Nombre}» eliminada del catálogo.";
        CargarFamilias();
        onCatalogModified();
    }

    private void RestaurarEstandar()
    {
        // Does nothing when there are no hidden families, so no dialog is shown.
        if (!HayFamiliasOcultas) return;

        var msg = $"Se restaurarán {FamiliasOcultasCount} familias estándar que habían sido dadas de baja en este proyecto.\n\n¿Deseas restaurarlas?";
        if (!confirmFn("Restaurar familias estándar", msg, false))
        {
            return;
        }

        // Restores every hidden family at once; the count in the message is the number of raw
        // hidden entries.
        session.ProjectInfo.FamiliasOcultas?.Clear();
        session.MarkDirty(ProjectDirtyScope.ProjectInfo);

        StatusMessage = "Familias estándar restauradas correctamente.";
        CargarFamilias();
        onCatalogModified();
    }
}
