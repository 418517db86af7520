/*
 * Loads every price-bank entry that has a provider, groups the entries into per-provider
 * summaries, and shows those summaries through a filtered, sorted collection view. For the
 * selected provider it lists that provider's entries, and it builds comparison rows against the
 * cheapest entry with the same code from any provider. The debounced search text and the category
 * choice feed FilterProvider and FilterEntry, and RefreshSelectedProvider rebuilds the entries and
 * comparisons after each change. Quotes come in from spreadsheets through PriceBankSeeder or from
 * PDFs through a text-operator scan, and each import is upserted into the store before Refresh
 * reloads. Comparison rows can be applied to the session's project materials with an undo point,
 * or written back to the bank as awarded prices.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using MileTo.Wpf.Features.Dashboard;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Shell;

namespace MileTo.Wpf.Features.Quotes;

public sealed class QuotesViewModel : SessionAwareViewModelBase, IRefreshablePage
{
    /// <summary>
    /// True for any budget currency other than "CLP", compared case-insensitively, including when
    /// the currency is null.
    /// </summary>
    public bool MuestraUf => !string.Equals(session.ProjectInfo.MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// MuestraUf is computed and has no setter, so OnSessionChanged calls this to raise its change
    /// notification.
    /// </summary>
    private void NotifyMonedaChanged() => OnPropertyChanged(nameof(MuestraUf));

    /// <summary>
    /// Opens a multi-select picker for spreadsheet, CSV and PDF files. The count returned by
    /// ImportQuoteFiles is discarded here, and the user sees the outcome through StatusMessage and
    /// the shell notification.
    /// </summary>
    private void ImportQuoteWithDialog()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importar cotización de proveedor",
            Filter = "Archivos de cotización (*.xlsx;*.xls;*.csv;*.pdf)|*.xlsx;*.xls;*.csv;*.pdf|Planillas Excel (*.xlsx;*.xls)|*.xlsx;*.xls|Archivos CSV (*.csv)|*.csv|Documentos PDF (*.pdf)|*.pdf|Todos los archivos (*.*)|*.*",
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, so both false and null are treated as a cancel.
        if (dialog.ShowDialog() == true && dialog.FileNames.Length > 0)
        {
            ImportQuoteFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// Sends each path to a parser by its extension and upserts what it yields into the store. A
    /// failure in one file is logged and that file is skipped, so the remaining files are still
    /// imported. Files with any other extension are ignored. The method returns the sum of the
    /// counts reported by UpsertMany, not the number of parsed rows.
    /// </summary>
    public int ImportQuoteFiles(IEnumerable<string> filePaths)
    {
        int totalImported = 0;
        int totalPdfs = 0;
        string? lastProvider = null;

        foreach (var path in filePaths)
        {
            // Blank or missing paths are skipped without counting toward either total.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;

            // The extension is lowercased so that names such as "LISTA.XLSX" still match.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".xlsx" || ext == ".xls" || ext == ".csv")
            {
                try
                {
                    var parsed = MileTo.Infrastructure.PriceBankSeeder.ParseFile(path);
                    if (parsed.Count > 0)
                    {
                        var count = store.UpsertMany(parsed);
                        totalImported += count;
                        // Each file that yields entries overwrites lastProvider, so the final
                        // message names the provider of the last productive file.
                        lastProvider = parsed.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Proveedor))?.Proveedor;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("Quotes", $"Falló importar planilla {path}", ex);
                }
            }
            else if (ext == ".pdf")
            {
                try
                {
                    var pdfParsed = ParsePdfQuote(path);
                    var parsedPdf = pdfParsed.Entries;

                    if (parsedPdf.Count > 0)
                    {
                        var count = store.UpsertMany(parsedPdf);
                        totalImported += count;
                        lastProvider = pdfParsed.Provider;
                    }
                    else
                    {
                        // A PDF that yields no price rows is still counted. This lets the message
                        // report the document as registered instead of showing the "no rows"
                        // warning.
                        totalPdfs++;
                        lastProvider = pdfParsed.Provider;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("Quotes", $"Falló procesar PDF {path}", ex);
                }
            }
        }

        // Refresh is called even when nothing was imported. It is async void, so the reload may
        // finish after the messages below are set.
        Refresh();

        // Imported prices take priority over PDF-only results, and the warning appears only when
        // neither happened. Example: one spreadsheet that upserts 12 rows plus one PDF with no
        // rows gives "12 precio(s) importado(s)…" as a success.
        if (totalImported > 0)
        {
            StatusMessage = $"{totalImported} precio(s) importado(s) exitosamente{(lastProvider != null ? $" ({lastProvider})" : "")}.";
            MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess("Cotización importada", StatusMessage);
        }
        else if (totalPdfs > 0)
        {
            StatusMessage = $"Cotización PDF de proveedor procesada{(lastProvider != null ? $" ({lastProvider})" : "")}. Documento registrado.";
            MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowSuccess("Cotización PDF", StatusMessage);
        }
        else
        {
            StatusMessage = "No se encontraron filas con precios válidos en los archivos seleccionados.";
            MileTo.Wpf.Infrastructure.ShellNotificationService.Instance.ShowWarning("Importar cotización", StatusMessage);
        }

        return totalImported;
    }

    /// <summary>
    /// Reads the raw PDF bytes as text and regex-scans for literal strings drawn by the Tj and TJ
    /// operators, so only text that appears uncompressed in the file can match. It then reads code,
    /// description, price triples from those strings. Any exception after the provider is inferred
    /// is swallowed, and whatever entries were collected up to that point are returned with the
    /// provider.
    /// </summary>
    private static (List<PriceBankEntry> Entries, string Provider) ParsePdfQuote(string path)
    {
        // 1. Extraer proveedor inteligente del nombre del archivo
        var baseName = Path.GetFileNameWithoutExtension(path);
        // The provider is taken from the file name before the try block, so a provider is returned
        // even when reading the file fails.
        var provider = InferProviderFromFileName(baseName);

        var entries = new List<PriceBankEntry>();
        try
        {
            // 2. Extraer texto del PDF y secuencias de operadores de texto (Tj y TJ)
            var pdfContent = File.ReadAllText(path, System.Text.Encoding.Latin1);
            var textSegments = new List<string>();
            
            // Capturar strings simples: (texto) Tj
            var tjMatches = System.Text.RegularExpressions.Regex.Matches(pdfContent, @"\(([^()]*)\)\s*T[jJ]");
            foreach (System.Text.RegularExpressions.Match match in tjMatches)
            {
                if (match.Groups[1].Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
                {
                    textSegments.Add(match.Groups[1].Value);
                }
            }
            
            // Capturar strings concatenados en arrays: [ ( texto ) ... ] TJ
            var tjArrayMatches = System.Text.RegularExpressions.Regex.Matches(pdfContent, @"\[(.*?)\]\s*TJ");
            foreach (System.Text.RegularExpressions.Match match in tjArrayMatches)
            {
                var arrayContent = match.Groups[1].Value;
                // The literals inside the array are concatenated, and the kerning numbers between
                // them are ignored. Example: "[(Pre)-20(cio)] TJ" gives "Precio".
                var innerMatches = System.Text.RegularExpressions.Regex.Matches(arrayContent, @"\(([^()]*)\)");
                var sb = new System.Text.StringBuilder();
                foreach (System.Text.RegularExpressions.Match innerMatch in innerMatches)
                {
                    sb.Append(innerMatch.Groups[1].Value);
                }
                if (sb.Length > 0)
                {
                    textSegments.Add(sb.ToString());
                }
            }

            // Intentar inferir/mejorar el proveedor si es genérico
            if (provider == "Proveedor General")
            {
                // Only runs when the file name gave no provider. It checks the first 25 segments
                // against a fixed list of seven names in the order written, and the first hit
                // wins.
                foreach (var seg in textSegments.Take(25))
                {
                    if (seg.Contains("Dartel", StringComparison.OrdinalIgnoreCase)) { provider = "Dartel"; break; }
                    if (seg.Contains("Rexel", StringComparison.OrdinalIgnoreCase)) { provider = "Rexel"; break; }
                    if (seg.Contains("Rhona", StringComparison.OrdinalIgnoreCase)) { provider = "Rhona"; break; }
                    if (seg.Contains("Schneider", StringComparison.OrdinalIgnoreCase)) { provider = "Schneider"; break; }
                    if (seg.Contains("Legrand", StringComparison.OrdinalIgnoreCase)) { provider = "Legrand"; break; }
                    if (seg.Contains("Anixter", StringComparison.OrdinalIgnoreCase)) { provider = "Anixter"; break; }
                    if (seg.Contains("Kovacs", StringComparison.OrdinalIgnoreCase)) { provider = "Kovacs"; break; }
                }
            }

            // 3. Recorrer secuencias de texto para inferir códigos y precios unitarios
            for (int i = 0; i < textSegments.Count - 1; i++)
            {
                var currentSeg = textSegments[i].Trim();
                
                // Un código técnico de material suele tener entre 3 y 15 caracteres alfanuméricos, puntos o guiones
                if (System.Text.RegularExpressions.Regex.IsMatch(currentSeg, @"^[A-Z0-9\-\.]{3,15}$"))
                {
                    var desc = textSegments[i + 1].Trim();
                    
                    // Validar si la siguiente cadena contiene un precio parseable (Precio Unitario)
                    if (i + 2 < textSegments.Count)
                    {
                        var priceSeg = textSegments[i + 2].Trim();
                        // Drops "$", removes dots as thousands separators, and turns the comma
                        // into the decimal point. Example: "$1.234,50" becomes "1234.50", which
                        // parses as 1234.50 under the invariant culture.
                        var cleanPrice = priceSeg.Replace("$", "").Replace(".", "").Replace(",", ".");
                        if (decimal.TryParse(cleanPrice, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var price))
                        {
                            // Zero and negative prices are discarded.
                            if (price > 0)
                            {
                                // The parsed value is stored only as the CLP material price,
                                // stamped with the current UTC time and the inferred provider.
                                entries.Add(new PriceBankEntry
                                {
                                    Codigo = currentSeg,
                                    Descripcion = desc,
                                    MatClp = price,
                                    Proveedor = provider,
                                    FechaPrecio = DateTime.UtcNow
                                });
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignorar errores de procesamiento PDF directo
        }
        return (entries, provider);
    }

    /// <summary>
    /// Splits the name on underscores, hyphens and spaces, skips generic quote words and any
    /// integer, and returns the first remaining word with its original casing. Example:
    /// "Lista-Precios_Norte_15" gives "Norte". If every word is skipped, it returns "Proveedor
    /// General", which ParsePdfQuote uses as the signal to scan the PDF content.
    /// </summary>
    private static string InferProviderFromFileName(string fileName)
    {
        var words = fileName.Replace("_", " ").Replace("-", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            if (word.Equals("Cotizacion", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Cotización", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Presupuesto", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Oferta", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Lista", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Precios", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("Proveedor", StringComparison.OrdinalIgnoreCase) ||
                int.TryParse(word, out _))
            {
                continue;
            }
            return word; // Usar la primera palabra significativa (ej. "Dartel", "Rexel", "Rhona")
        }
        return "Proveedor General";
    }
    /// <summary>
    /// Pulls each service from the host and chains to the main constructor.
    /// </summary>
    public QuotesViewModel(
        IShellNavigationHost shell,
        MileTo.Wpf.Infrastructure.WpfAppHost host)
        : this(shell, host.Session, host.ProjectWorkspace, host.MaterialSearch, host.PriceBankStore, host.UndoService)
    {
    }

    /// <summary>
    /// Backing list for the provider summaries. The UI reads it through providerSummaryView, which
    /// adds filtering and sorting.
    /// </summary>
    private readonly ObservableCollection<QuoteProviderSummaryVm> providerSummaries = [];
    private readonly ObservableCollection<QuoteEntryVm> providerEntries = [];
    private readonly ObservableCollection<QuoteComparisonRowVm> comparisonRows = [];
    private readonly ObservableCollection<string> categoryOptions = [];
    private readonly RelayCommand refreshCommand;
    private readonly RelayCommand clearFiltersCommand;
    private readonly RelayCommand importQuoteCommand;
    private readonly RelayCommand<QuoteComparisonRowVm> applyPriceCommand;
    private readonly RelayCommand applyAllBestPricesCommand;
    private readonly RelayCommand applySelectionToBankCommand;
    private readonly System.Windows.Threading.DispatcherTimer searchDebounceTimer;
    private string searchText = "";
    /// <summary>
    /// Search text is normalized once per change, so the filters do not normalize it again for
    /// every item.
    /// </summary>
    private string cachedNormalizedSearch = "";
    /// <summary>
    /// "Todas" is the sentinel meaning no category filter. The same literal is compared throughout
    /// the class.
    /// </summary>
    private string selectedCategory = "Todas";
    private QuoteProviderSummaryVm? selectedProvider;
    private string statusMessage = "Cotizaciones no cargadas.";
    private string summaryText = "0 proveedores";
    private string projectSummary = "Sin proyecto abierto.";
    private bool showEmptyState = true;
    /// <summary>
    /// Snapshot of the store's entries that have a provider, replaced on each load. Every filter
    /// and comparison reads from this snapshot, not from the store.
    /// </summary>
    private IReadOnlyList<PriceBankEntry> allEntries = Array.Empty<PriceBankEntry>();
    /// <summary>
    /// Normalized names of the providers that have at least one entry in the selected category. It
    /// stays empty while the category is "Todas".
    /// </summary>
    private readonly HashSet<string> providersInSelectedCategory = new(StringComparer.OrdinalIgnoreCase);
    private QuoteComparisonRowVm? selectedComparisonRow;
    private readonly IShellNavigationHost shell;
    private readonly BudgetProjectSession session;
    private readonly IProjectWorkspaceService workspace;
    private readonly IMaterialSearchService materialSearch;
    private readonly IPriceBankStore store;
    private readonly WpfUndoService? undo;
    private readonly ICollectionView providerSummaryView;

    /// <summary>
    /// ActivatorUtilities uses the constructor marked with this attribute when it creates the view
    /// model. The undo service is optional.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public QuotesViewModel(
        IShellNavigationHost shell,
        BudgetProjectSession session,
        IProjectWorkspaceService workspace,
        IMaterialSearchService materialSearch,
        IPriceBankStore store,
        WpfUndoService? undo = null)
        : base(session)
    {
        this.shell = shell;
        this.session = session;
        this.workspace = workspace;
        this.materialSearch = materialSearch;
        this.store = store;
        this.undo = undo;

        refreshCommand = new RelayCommand(Refresh);
        clearFiltersCommand = new RelayCommand(ClearFilters);
        // Clear search is enabled only while the search text is not blank.
        ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty, () => HasSearchText);
        importQuoteCommand = new RelayCommand(ImportQuote);
        // Applying a single price requires a row and a session that is not read-only.
        applyPriceCommand = new RelayCommand<QuoteComparisonRowVm>(ApplyPrice, r => r is not null && !session.IsReadOnly);
        applyAllBestPricesCommand = new RelayCommand(ApplyAllBestPrices, () => FilteredComparisonRows.Any() && !session.IsReadOnly);
        applySelectionToBankCommand = new RelayCommand(ApplySelectionToBank, CanApplySelectionToBank);

        // This is the default view for the collection, sorted by material count, largest first,
        // and then by provider name.
        providerSummaryView = CollectionViewSource.GetDefaultView(providerSummaries);
        providerSummaryView.Filter = FilterProvider;
        providerSummaryView.SortDescriptions.Add(new SortDescription(nameof(QuoteProviderSummaryVm.Materiales), ListSortDirection.Descending));
        providerSummaryView.SortDescriptions.Add(new SortDescription(nameof(QuoteProviderSummaryVm.Proveedor), ListSortDirection.Ascending));

        searchDebounceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        // The timer stops itself on Tick, so it fires once per burst of typing instead of every
        // 200 ms.
        searchDebounceTimer.Tick += (_, _) =>
        {
            searchDebounceTimer.Stop();
            providerSummaryView.Refresh();
            RefreshSelectedProvider();
            UpdateSummary();
        };

        // The first load starts here. Refresh is async void, so the constructor can return before
        // the data arrives.
        Refresh();
    }

    /// <summary>
    /// A session change updates only the project label and the currency flag. Entries are reloaded
    /// only by Refresh.
    /// </summary>
    protected override void OnSessionChanged(object? sender, ProjectSessionChangedEventArgs e)
    {
        UpdateProjectSummary();
        NotifyMonedaChanged();
    }

    public ObservableCollection<QuoteProviderSummaryVm> ProviderSummaries => providerSummaries;

    public ICollectionView FilteredProviderSummaries => providerSummaryView;

    public ObservableCollection<QuoteEntryVm> ProviderEntries => providerEntries;

    public ObservableCollection<QuoteComparisonRowVm> ComparisonRows => comparisonRows;

    /// <summary>
    /// Exposes the comparison rows unchanged. They are already limited by the filters, because they
    /// are built from the filtered provider entries.
    /// </summary>
    public IEnumerable<QuoteComparisonRowVm> FilteredComparisonRows => comparisonRows;

    public ObservableCollection<string> CategoryOptions => categoryOptions;

    public bool HasSearchText => !string.IsNullOrWhiteSpace(searchText);

    /// <summary>
    /// A null or empty category counts as no filter, the same as "Todas".
    /// </summary>
    public bool HasActiveFilters =>
        HasSearchText
        || (!string.IsNullOrEmpty(selectedCategory) && !string.Equals(selectedCategory, "Todas", StringComparison.OrdinalIgnoreCase));

    public string SearchText
    {
        get => searchText;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips all the work
            // below.
            if (!SetProperty(ref searchText, value)) return;

            cachedNormalizedSearch = materialSearch.Normalize(value ?? "");
            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(HasActiveFilters));
            (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();

            // Clearing the search, or running without a WPF Application, applies the change at
            // once. Otherwise every keystroke restarts the 200 ms wait. Example: four keys typed
            // 100 ms apart give a single refresh 200 ms after the last key.
            if (string.IsNullOrWhiteSpace(value) || System.Windows.Application.Current == null)
            {
                searchDebounceTimer.Stop();
                providerSummaryView.Refresh();
                RefreshSelectedProvider();
                UpdateSummary();
            }
            else
            {
                searchDebounceTimer.Stop();
                searchDebounceTimer.Start();
            }
        }
    }

    public string SelectedCategory
    {
        get => selectedCategory;
        set
        {
            if (!SetProperty(ref selectedCategory, value)) return;
            OnPropertyChanged(nameof(HasActiveFilters));
            // FilterProvider reads providersInSelectedCategory, so that set must be rebuilt before
            // the view refreshes.
            RebuildProvidersInSelectedCategory();
            providerSummaryView.Refresh();
            RefreshSelectedProvider();
            UpdateSummary();
        }
    }

    public QuoteProviderSummaryVm? SelectedProvider
    {
        get => selectedProvider;
        set
        {
            // Changing the provider rebuilds its entry list and the comparison rows.
            if (!SetProperty(ref selectedProvider, value)) return;
            RefreshSelectedProvider();
            UpdateSummary();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public string ProjectSummary
    {
        get => projectSummary;
        private set => SetProperty(ref projectSummary, value);
    }

    public bool ShowEmptyState
    {
        get => showEmptyState;
        private set => SetProperty(ref showEmptyState, value);
    }

    public QuoteComparisonRowVm? SelectedComparisonRow
    {
        get => selectedComparisonRow;
        set
        {
            // The selected row is the target of apply-to-bank, so both commands re-check whether
            // they can run.
            if (!SetProperty(ref selectedComparisonRow, value)) return;
            applyPriceCommand.RaiseCanExecuteChanged();
            applySelectionToBankCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand RefreshCommand => refreshCommand;

    public ICommand ClearFiltersCommand => clearFiltersCommand;

    public ICommand ClearSearchCommand { get; }

    public ICommand ImportQuoteCommand => importQuoteCommand;

    public ICommand ApplyPriceCommand => applyPriceCommand;

    public ICommand ApplyAllBestPricesCommand => applyAllBestPricesCommand;

    public ICommand ApplySelectionToBankCommand => applySelectionToBankCommand;

    /// <summary>
    /// IsLoading is an auto-property, so Refresh raises its change notification by hand.
    /// </summary>
    public bool IsLoading { get; private set; }

    /// <summary>
    /// Reloads the summaries, keeps or chooses a provider, rebuilds that provider's rows and
    /// refreshes the command states. Callers cannot await it. The finally block clears IsLoading
    /// even if a later step throws.
    /// </summary>
    public async void Refresh()
    {
        IsLoading = true;
        OnPropertyChanged(nameof(IsLoading));
        try
        {
            await BuildProviderSummariesAsync();

            UpdateProjectSummary();

            // Only fills an empty selection, using the first summary in name-and-count order. A
            // kept selection still works after a reload, because entries are matched by the
            // normalized provider name and not by object identity.
            if (SelectedProvider is null)
                SelectedProvider = providerSummaries.FirstOrDefault();

            RefreshSelectedProvider();
            UpdateSummary();

            // The comparison rows have changed, so every command whose can-execute depends on them
            // is re-evaluated.
            applyAllBestPricesCommand.RaiseCanExecuteChanged();
            applyPriceCommand.RaiseCanExecuteChanged();
            applySelectionToBankCommand.RaiseCanExecuteChanged();
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    /// <summary>
    /// Reads the store on the thread pool when a WPF dispatcher exists, and synchronously
    /// otherwise, as in tests. If the read fails, the snapshot becomes empty and StatusMessage
    /// shows the user message.
    /// </summary>
    private async Task BuildProviderSummariesAsync()
    {
        try
        {
            if (System.Windows.Application.Current?.Dispatcher is not null)
            {
                var rows = await Task.Run(() => store.GetAll());
                // Entries with a blank provider are dropped here, so they never appear in
                // summaries, category options or comparisons.
                allEntries = rows.Where(x => !string.IsNullOrWhiteSpace(x.Proveedor)).ToList();
            }
            else
            {
                var rows = store.GetAll();
                allEntries = rows.Where(x => !string.IsNullOrWhiteSpace(x.Proveedor)).ToList();
            }
        }
        catch (Exception ex)
        {
            allEntries = Array.Empty<PriceBankEntry>();
            StatusMessage = MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex);
        }

        // Groups by the trimmed, uppercased provider, so " norte" and "NORTE" merge. The
        // statistics use only positive UF totals. Example: three entries at 1.2, 0 and 3.0 UF give
        // Materiales 3, an average of 2.1, a minimum of 1.2 and a maximum of 3.0. With no positive
        // totals, all three statistics are 0.
        var summaries = allEntries
            .GroupBy(x => Normalize(x.Proveedor))
            .Select(g =>
            {
                var materials = g.ToList();
                var prices = materials
                    .Select(x => x.MatUf + x.MoUf)
                    .Where(x => x > 0)
                    .ToList();

                return new QuoteProviderSummaryVm
                {
                    Proveedor = materials
                        .Select(x => x.Proveedor)
                        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? g.Key,
                    Materiales = materials.Count,
                    Categorias = materials
                        .Select(x => x.Categoria)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count(),
                    PrecioPromedioUf = prices.Count == 0 ? 0 : prices.Average(),
                    PrecioMinUf = prices.Count == 0 ? 0 : prices.Min(),
                    PrecioMaxUf = prices.Count == 0 ? 0 : prices.Max(),
                    UltimaFechaPrecio = materials.Max(x => x.FechaPrecio)
                };
            })
            .OrderByDescending(x => x.Materiales)
            .ThenBy(x => x.Proveedor, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Mutates collections bound to the UI, so it runs on the dispatcher thread when the
        // continuation resumed elsewhere. BuildCategoryOptions may reset SelectedCategory, and
        // that setter triggers its own refresh.
        void ApplyToUi()
        {
            providerSummaries.Clear();
            foreach (var item in summaries)
                providerSummaries.Add(item);

            BuildCategoryOptions(allEntries);
            RebuildProvidersInSelectedCategory();
            providerSummaryView.Refresh();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(ApplyToUi);
        else
            ApplyToUi();

        // Set after the UI update, once providerSummaries holds the new data.
        ShowEmptyState = providerSummaries.Count == 0;
    }

    /// <summary>
    /// Uses the same "Sin categoría" label for blank categories as BuildCategoryOptions, so
    /// choosing that option matches those entries.
    /// </summary>
    private void RebuildProvidersInSelectedCategory()
    {
        providersInSelectedCategory.Clear();
        if (string.Equals(SelectedCategory, "Todas", StringComparison.OrdinalIgnoreCase))
            return;

        foreach (var e in allEntries)
        {
            var cat = string.IsNullOrWhiteSpace(e.Categoria) ? "Sin categoría" : e.Categoria.Trim();
            if (string.Equals(cat, SelectedCategory, StringComparison.OrdinalIgnoreCase))
                providersInSelectedCategory.Add(Normalize(e.Proveedor));
        }
    }

    /// <summary>
    /// Lists "Todas" first, followed by the distinct trimmed categories sorted case-insensitively.
    /// </summary>
    private void BuildCategoryOptions(IEnumerable<PriceBankEntry> allEntries)
    {
        var categories = allEntries
            .Select(x => string.IsNullOrWhiteSpace(x.Categoria) ? "Sin categoría" : x.Categoria.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        categoryOptions.Clear();
        categoryOptions.Add("Todas");
        foreach (var category in categories)
            categoryOptions.Add(category);

        // A previous choice that no longer exists is reset through the property setter, which
        // rebuilds the provider set and refreshes the view.
        if (!categoryOptions.Contains(SelectedCategory, StringComparer.OrdinalIgnoreCase))
            SelectedCategory = "Todas";
    }

    /// <summary>
    /// A provider passes the search if the term appears in its name, its material count, its
    /// category count or its normalized name. Example: searching "12" shows any provider with 12
    /// materials. With a category chosen, the provider must also be in providersInSelectedCategory.
    /// </summary>
    private bool FilterProvider(object obj)
    {
        if (obj is not QuoteProviderSummaryVm provider)
            return false;

        if (!string.IsNullOrWhiteSpace(cachedNormalizedSearch))
        {
            var matches = (provider.Proveedor?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true)
                          || provider.Materiales.ToString().Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase)
                          || provider.Categorias.ToString().Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase);
            if (!matches && !materialSearch.Normalize(provider.Proveedor ?? "").Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.Equals(SelectedCategory, "Todas", StringComparison.OrdinalIgnoreCase)
            && !providersInSelectedCategory.Contains(Normalize(provider.Proveedor)))
        {
            return false;
        }

        return true;
    }

    private void RefreshSelectedProvider()
    {
        // Both lists are cleared first, so an empty selection leaves no stale rows.
        providerEntries.Clear();
        comparisonRows.Clear();

        if (SelectedProvider is null)
        {
            ShowEmptyState = providerSummaries.Count == 0;
            return;
        }

        // The default UF value is used when the session value is not positive.
        var valorUf = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // Entries are kept in category-then-code order. That order decides which entry is taken
        // first for each code in BuildComparisonRows.
        var rows = allEntries
            .Where(x => string.Equals(Normalize(x.Proveedor), Normalize(SelectedProvider.Proveedor), StringComparison.OrdinalIgnoreCase))
            .Where(FilterEntry)
            .OrderBy(x => x.Categoria, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(x => new QuoteEntryVm(x, valorUf))
            .ToList();

        foreach (var row in rows)
            providerEntries.Add(row);

        // The comparison searches the whole snapshot, so the best price can come from a provider
        // that the filters currently hide.
        BuildComparisonRows(allEntries, rows);

        ShowEmptyState = providerEntries.Count == 0;
        StatusMessage = providerEntries.Count == 0
            ? "El proveedor seleccionado no tiene cotizaciones visibles con estos filtros."
            : $"Proveedor {SelectedProvider.Proveedor} con {providerEntries.Count:N0} materiales.";
    }

    /// <summary>
    /// Search looks at the code, description, category, brand and price origin, plus the normalized
    /// description. The category rule uses the same "Sin categoría" label for blank categories.
    /// </summary>
    private bool FilterEntry(PriceBankEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(cachedNormalizedSearch))
        {
            var matches = entry.Codigo?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true
                || entry.Descripcion?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true
                || entry.Categoria?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true
                || entry.Marca?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true
                || entry.OrigenPrecio?.Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase) == true;
            if (!matches && !materialSearch.Normalize(entry.Descripcion ?? "").Contains(cachedNormalizedSearch, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.Equals(SelectedCategory, "Todas", StringComparison.OrdinalIgnoreCase))
        {
            var cat = string.IsNullOrWhiteSpace(entry.Categoria) ? "Sin categoría" : entry.Categoria.Trim();
            if (!string.Equals(cat, SelectedCategory, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// For each code in the selected provider's visible entries, finds the cheapest UF entry for
    /// that code across every provider. The selected provider's own entry is among the candidates,
    /// so it can be its own best price. Entries with blank codes never produce a row.
    /// </summary>
    private void BuildComparisonRows(IReadOnlyList<PriceBankEntry> all, IReadOnlyList<QuoteEntryVm> selected)
    {
        var byCode = all
            .Where(x => !string.IsNullOrWhiteSpace(x.Codigo))
            .GroupBy(x => Normalize(x.Codigo), StringComparer.OrdinalIgnoreCase)
            .Where(g => !string.IsNullOrWhiteSpace(g.Key))
            .ToDictionary(
                g => g.Key,
                g => g.ToList(),
                StringComparer.OrdinalIgnoreCase);

        var selectedByCode = selected
            .GroupBy(x => Normalize(x.Codigo), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var rows = new List<QuoteComparisonRowVm>();
        var valorUf = session.ValorUfClp > 0 ? session.ValorUfClp : PriceConversion.DefaultValorUfClp;

        // Uses the UF total when it is positive, and otherwise converts the CLP total. An entry
        // with neither gets 0.
        decimal GetUf(PriceBankEntry e)
        {
            var uf = e.MatUf + e.MoUf;
            if (uf > 0) return uf;
            var clp = e.MatClpConFallback + e.MoClpConFallback;
            return clp > 0 ? PriceConversion.ClpToUf(clp, valorUf) : 0m;
        }

        foreach (var (code, selectedEntry) in selectedByCode)
        {
            if (!byCode.TryGetValue(code, out var matches) || matches.Count == 0)
                continue;

            // Unpriced candidates are dropped. Example: for code "A1", one entry at 2.5 UF and one
            // with no UF or CLP leave only the 2.5 UF entry as the best match.
            var matchesWithPrice = matches.Where(e => GetUf(e) > 0).ToList();
            // If no candidate has a price, all candidates are kept, so the best match has 0 UF.
            if (matchesWithPrice.Count == 0) matchesWithPrice = matches;

            var bestMatch = matchesWithPrice
                .OrderBy(e => GetUf(e))
                .First();
            var bestUf = GetUf(bestMatch);

            // Prefers the best entry's own CLP total and converts from UF only when that total is
            // not positive.
            var bestClp = bestMatch.MatClpConFallback + bestMatch.MoClpConFallback > 0
                ? bestMatch.MatClpConFallback + bestMatch.MoClpConFallback
                : PriceConversion.UfToClp(bestUf, valorUf);

            rows.Add(new QuoteComparisonRowVm(
                selectedEntry.Codigo,
                selectedEntry.Descripcion,
                selectedEntry.Proveedor,
                selectedEntry.PrecioUf,
                bestMatch.Proveedor,
                bestUf,
                selectedEntry.Categoria,
                selectedEntry.PrecioClp,
                bestClp));
        }

        // Rows are sorted by DeltaUf, largest first, then by code.
        rows = rows
            .OrderByDescending(x => x.DeltaUf)
            .ThenBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .ToList();

        comparisonRows.Clear();
        foreach (var row in rows)
            comparisonRows.Add(row);
    }

    private void UpdateSummary()
    {
        // The provider count is taken from the unfiltered collection, not from the filtered view.
        SummaryText = providerSummaries.Count == 0
            ? "0 proveedores"
            : $"{providerSummaries.Count:N0} proveedores · {providerEntries.Count:N0} materiales visibles · {comparisonRows.Count:N0} comparaciones";
    }

    private void UpdateProjectSummary()
    {
        ProjectSummary = workspace.HasOpenProject
            ? $"{session.ProjectInfo.Nombre} · banco activo"
            : "Sin proyecto abierto";
    }

    /// <summary>
    /// Writes the backing fields directly and raises the notifications by hand. This bypasses the
    /// setters' debounce and refresh calls, so everything is rebuilt in a single pass below.
    /// </summary>
    private void ClearFilters()
    {
        searchDebounceTimer.Stop();
        searchText = "";
        cachedNormalizedSearch = "";
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(HasSearchText));

        selectedCategory = "Todas";
        OnPropertyChanged(nameof(SelectedCategory));
        OnPropertyChanged(nameof(HasActiveFilters));
        (ClearSearchCommand as RelayCommand)?.RaiseCanExecuteChanged();
        RebuildProvidersInSelectedCategory();

        providerSummaryView.Refresh();
        RefreshSelectedProvider();
        UpdateSummary();

        StatusMessage = "Filtros limpiados.";
    }

    /// <summary>
    /// Imports one spreadsheet chosen through the Excel prompt. An empty parse shows an info
    /// dialog, and any exception is logged and shown as an error dialog.
    /// </summary>
    private void ImportQuote()
    {
        var path = WpfDialogService.PromptOpenExcel();
        if (path is null) return;
        try
        {
            var parsed = MileTo.Infrastructure.PriceBankSeeder.ParseFile(path);
            if (parsed.Count == 0)
            {
                WpfDialogService.Info("Importar cotización", "El archivo no contiene filas con datos reconocidos.");
                return;
            }
            var count = store.UpsertMany(parsed);
            Refresh();
            StatusMessage = $"{count} precio(s) importados desde {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            AppLog.Error("Quotes", "Falló importar cotización", ex);
            WpfDialogService.Error("Importar cotización", MileTo.Infrastructure.OperationFailureMessages.ToUserMessage(ex));
        }
    }

    /// <summary>
    /// The undo point is pushed before the material is changed, so the change can be undone.
    /// </summary>
    private void ApplyPrice(QuoteComparisonRowVm? row)
    {
        if (row is null || row.PrecioMejor <= 0)
            return;
        undo?.PushUndoPoint(session, $"Aplicar precio cotización {row.Codigo}");
        if (!TryApplyBestPrice(row))
            return;

        StatusMessage = $"Precio aplicado a {row.Codigo}: proveedor {row.ProveedorMejor}.";
    }

    /// <summary>
    /// One undo point covers the whole batch. The loop iterates a copy of the rows, so refreshes
    /// triggered by the session cannot change the sequence during the loop.
    /// </summary>
    private void ApplyAllBestPrices()
    {
        if (session.IsReadOnly)
            return;
        undo?.PushUndoPoint(session, "Aplicar mejores precios de cotización");
        var applied = 0;
        foreach (var row in FilteredComparisonRows.ToList())
        {
            if (TryApplyBestPrice(row))
                applied++;
        }

        if (applied > 0)
            session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion);

        StatusMessage = applied == 0
            ? "No hay mejores precios aplicables en la comparación visible."
            : $"Aplicados {applied:N0} mejores precios a materiales del proyecto.";
        applyAllBestPricesCommand.RaiseCanExecuteChanged();
        applySelectionToBankCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Enabled when the session is writable and either a row is selected or any comparison rows
    /// exist.
    /// </summary>
    private bool CanApplySelectionToBank()
    {
        return !session.IsReadOnly && (SelectedComparisonRow != null || FilteredComparisonRows.Any());
    }

    /// <summary>
    /// Writes the selected row, or every visible row when none is selected, back to the bank as an
    /// awarded price. Each row is looked up by its normalized code and its selected provider.
    /// </summary>
    private void ApplySelectionToBank()
    {
        if (session.IsReadOnly)
            return;

        // Si no hay fila seleccionada, tomar todas las filas visibles filtradas
        IReadOnlyList<QuoteComparisonRowVm> rowsToApply = SelectedComparisonRow == null
            ? FilteredComparisonRows.ToList()
            : new[] { SelectedComparisonRow };

        var toSave = new List<PriceBankEntry>();
        foreach (var row in rowsToApply)
        {
            var match = allEntries.FirstOrDefault(e =>
                string.Equals(Normalize(e.Codigo), Normalize(row.Codigo), StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Proveedor, row.ProveedorSeleccionado, StringComparison.OrdinalIgnoreCase));

            if (match != null)
            {
                // Works on a clone, so the shared snapshot is not changed before the store upsert
                // and the reload.
                var entry = match.Clone();
                entry.OrigenPrecio = "Adjudicación cotización";
                entry.FechaPrecio = DateTime.Today;
                entry.ActualizadoEn = AppClock.Now;
                // The project name is recorded only when a project is open; otherwise the clone
                // keeps its existing origin.
                entry.ProyectoOrigen = workspace.HasOpenProject ? session.ProjectInfo.Nombre : entry.ProyectoOrigen;
                toSave.Add(entry);
            }
        }

        if (toSave.Count == 0)
        {
            StatusMessage = "Seleccione una fila de comparación para adjudicar al banco.";
            return;
        }

        var saved = store.UpsertMany(toSave);
        Refresh();

        // When exactly one price is saved, the message names the first saved entry.
        if (saved == 1)
            StatusMessage = $"Adjudicado {toSave[0].Codigo} ({toSave[0].Proveedor}) al banco de precios.";
        else
            StatusMessage = $"Adjudicados {saved:N0} precios de la selección al banco.";
    }

    /// <summary>
    /// Finds the project material by code, case-insensitively and without trimming. It prefers the
    /// row's best CLP price and otherwise multiplies the best UF price by the project's UF value.
    /// It then recalculates the UF, syncs cubicación prices and marks both scopes dirty.
    /// </summary>
    private bool TryApplyBestPrice(QuoteComparisonRowVm row)
    {
        if (row.PrecioMejor <= 0)
            return false;

        var material = session.Materiales.FirstOrDefault(m =>
            string.Equals(m.Codigo, row.Codigo, StringComparison.OrdinalIgnoreCase));
        if (material is null)
            return false;

        var valorUf = session.ProjectInfo.ValorUfClp > 0 ? session.ProjectInfo.ValorUfClp : PriceConversion.DefaultValorUfClp;
        // This UF value comes from ProjectInfo, while the comparison rows were built with
        // session.ValorUfClp.
        material.MatClp = row.PrecioMejorClp > 0 ? row.PrecioMejorClp : row.PrecioMejor * valorUf;
        if (!string.IsNullOrWhiteSpace(row.ProveedorMejor))
        {
            material.Proveedor = row.ProveedorMejor.Trim();
            material.OrigenPrecio = $"Cotización {row.ProveedorMejor.Trim()}";
        }

        material.FechaPrecio = DateTime.Today;
        material.UsuarioPrecio = session.CurrentUserName;
        material.RecalcularUf(valorUf);

        session.SyncCubicacionPricesFromMateriales();
        session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion);
        return true;
    }

    /// <summary>
    /// The key used for grouping providers and matching codes: null becomes empty, then the value
    /// is trimmed and uppercased. Example: " abc-1 " becomes "ABC-1".
    /// </summary>
    private static string Normalize(string? value)
    {
        return (value ?? "").Trim().ToUpperInvariant();
    }

}
