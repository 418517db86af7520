/*
 * Drives a modal WPF dialog that collects the settings for a new project file and exposes them as
 * read-only properties for the caller once DialogResult is true. The constructor seeds the
 * controls from saved preferences, the documents folder and the next free code found on disk, then
 * attaches text-changed handlers. Most edits funnel through OnLiveStateChanged, which rebuilds the
 * summary panel and the validation chips and enables or disables the create button. Paired flags
 * separate user typing from programmatic writes, so automatic values (code, project name, fetched
 * UF value) stop being replaced once the user edits them. _uiReady is set at the end of the
 * constructor so XAML selection handlers fired during setup do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Microsoft.Win32;
using MileTo.Infrastructure;

namespace MileTo.Wpf.Features.Project;

/// <summary>
/// <c>NewProjectDialog</c>: captura nombre, código, cliente, ubicación, moneda (con UF del día),
/// plantilla, carpeta destino y política de cierre de un proyecto nuevo, con resumen y
/// validación en vivo.
/// </summary>
public sealed partial class NewProjectDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Prefix used for fresh codes, and preferred by GenerateNextProjectCode over any other prefix
    /// found in the folder.
    /// </summary>
    private const string DefaultCodePrefix = "PEL";

    /// <summary>
    /// Matches a file-name stem of 2–5 letters, 1–4 digits, a literal A and a four-digit year,
    /// optionally followed by a space or dot and any text, so "PEL012A" plus a year plus " Torre"
    /// still matches and yields pre, num and yr groups.
    /// </summary>
    private static readonly Regex ProjectCodeRegex = new(
        @"^(?<pre>[A-Za-z]{2,5})(?<num>\d{1,4})A(?<yr>\d{4})(?:[ .].*)?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Starts as CostPlusMarkup to match the quick label written in the constructor;
    /// OnPolicyChanged recomputes it from the radio buttons.
    /// </summary>
    private ClosingPolicyType _selectedPolicy = ClosingPolicyType.CostPlusMarkup;

    /// <summary>El usuario tocó el nombre a mano: no lo pisamos al cambiar de carpeta.</summary>
    private bool _projectNameUserEdited;

    /// <summary>Guarda anti recursión al sincronizar el nombre con la carpeta destino.</summary>
    private bool _updatingProjectName;

    /// <summary>True cuando el usuario primero toca a mano el código, no lo regeneramos automático.</summary>
    private bool _codeUserEdited;

    /// <summary>Guarda anti recursión: <c>true</c> mientras el código automático está reescribiendo el código.</summary>
    private bool _updatingCode;

    /// <summary>True cuando el usuario tocó la UF a mano; una vez true, no sobreescribimos más.</summary>
    private bool _ufUserEdited;

    /// <summary>Guarda anti-recursión: <c>true</c> miestras el código automático está reescribiendo la UF.</summary>
    private bool _updatingUf;

    /// <summary>Una vez que arrancó el fetch automático de UF (Moneda → UF), no se dispara un segundo.</summary>
    private bool _ufFetchStarted;

    /// <summary>Guard: pasa a <c>true</c> al final del constructor para filtrar los handlers durante inicialización.</summary>
    private bool _uiReady;

    public event PropertyChangedEventHandler? PropertyChanged;

    private string? _validationError;
    public string? ValidationError
    {
        get => _validationError;
        private set
        {
            // Skipping identical values avoids redundant visibility writes and change
            // notifications.
            if (_validationError == value) return;
            _validationError = value;
            // Blank or whitespace text collapses the error block, so assigning null hides it.
            ValidationErrorBlock.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
            OnPropertyChanged();
        }
    }
    public string ProjectName => NameBox.Text.Trim();
    public string? Client => ClientBox.Text.Trim();
    public string? Location => LocationBox.Text.Trim();
    /// <summary>
    /// Falls back to CLP when nothing is selected or the selected item is not a ComboBoxItem.
    /// </summary>
    public string Currency => (CurrencyBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "CLP";
    public string TargetFolder => FolderBox.Text.Trim();
    /// <summary>
    /// Upper-casing here means the summary, file name and clipboard copy all use the upper-case
    /// code whatever the user typed.
    /// </summary>
    public string ProjectCode => CodeBox.Text.Trim().ToUpperInvariant();

    /// <summary>UF del día tecleable por el usuario. <c>null</c> si vacío o inválido.</summary>
    public decimal? UfValueClp =>
        decimal.TryParse(UfBox.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var v) && v > 0
            ? v
            : null;

    /// <summary>Nombre del archivo .qce que se creará, derivado pasando el código por <see cref="ProjectTextValidator.MakeSafeFileName"/>.</summary>
    public string FileName
    {
        get
        {
            var code = ProjectCode;
            // A blank code yields an empty FileName, which the summary shows as a dash; otherwise
            // the code goes through MakeSafeFileName with "Proyecto" and 80 as arguments and gets
            // the .qce extension appended.
            return string.IsNullOrWhiteSpace(code) ? "" : ProjectTextValidator.MakeSafeFileName(code, "Proyecto", 80) + ".qce";
        }
    }

    /// <summary>
    /// With an empty FileName, Path.Combine returns just the folder path.
    /// </summary>
    public string FullPath => Path.Combine(TargetFolder, FileName);

    public ProjectTemplate? SelectedTemplate => TemplateBox.SelectedItem as ProjectTemplate;

    public static ProjectTemplate ResolveInitialTemplate(string? initialTemplateId)
    {
        // A null or blank id, and an id matching no catalog entry by case-insensitive comparison,
        // both resolve to the Blank template.
        if (string.IsNullOrWhiteSpace(initialTemplateId))
        {
            return ProjectTemplateCatalog.Blank;
        }

        return ProjectTemplateCatalog.All.FirstOrDefault(t => string.Equals(t.Id, initialTemplateId, StringComparison.OrdinalIgnoreCase))
            ?? ProjectTemplateCatalog.Blank;
    }

    /// <summary>
    /// Delegates to the main constructor with no template id and no suggested name, so the Blank
    /// template gets selected.
    /// </summary>
    public NewProjectDialog()
        : this(null, null)
    {
    }

    public NewProjectDialog(string? initialTemplateId, string? suggestedName = null)
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Legacy parity: center over owner (WinForms CenterParent) — WPF defers exact position until Loaded.
        Loaded += (_, _) =>
        {
            // Re-centering waits for Loaded because ActualWidth and ActualHeight are only measured
            // by then; Math.Max stops a larger dialog from moving left of or above the owner, e.g.
            // owner 800 wide and dialog 1000 wide gives offset 0 rather than -100.
            if (Owner is not null && Owner.WindowState != WindowState.Minimized)
            {
                Left = Owner.Left + Math.Max(0, (Owner.ActualWidth - ActualWidth) / 2);
                Top = Owner.Top + Math.Max(0, (Owner.ActualHeight - ActualHeight) / 2);
            }
        };

        // The dialog is its own binding source, so XAML bindings read properties such as
        // ValidationError directly.
        DataContext = this;
        TemplateBox.ItemsSource = ProjectTemplateCatalog.All;
        TemplateBox.SelectedItem = ResolveInitialTemplate(initialTemplateId);
        if (!string.IsNullOrWhiteSpace(suggestedName))
        {
            NameBox.Text = suggestedName.Trim();
        }

        // The My Documents subfolder is the default unless the saved preference names a folder
        // that still exists.
        var docsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        FolderBox.Text = Path.Combine(docsFolder, "Presupuestos Electricos");

        var prefs = UserPreferencesStore.Load();
        if (!string.IsNullOrWhiteSpace(prefs.DefaultProjectFolder) && Directory.Exists(prefs.DefaultProjectFolder))
            FolderBox.Text = prefs.DefaultProjectFolder;
        if (!string.IsNullOrWhiteSpace(prefs.DefaultMoneda))
        {
            // Selects the first currency item whose text matches the saved preference ignoring
            // case; with no match, the selection from XAML stays.
            for (var i = 0; i < CurrencyBox.Items.Count; i++)
            {
                if (CurrencyBox.Items[i] is ComboBoxItem cbi &&
                    string.Equals(cbi.Content?.ToString(), prefs.DefaultMoneda, StringComparison.OrdinalIgnoreCase))
                {
                    CurrencyBox.SelectedIndex = i;
                    break;
                }
            }
        }
        // Creating the default folder up front lets the Directory.Exists checks pass; IO and
        // permission failures are swallowed so the dialog still opens, and the folder chip then
        // shows red.
        try { Directory.CreateDirectory(FolderBox.Text); } catch (IOException) { } catch (UnauthorizedAccessException) { }

        // Sembrar el código sugerido a partir de lo que ya hay en la carpeta.
        CodeBox.Text = GenerateNextProjectCode(FolderBox.Text);
        UfBox.Text = "";
        PolicyQuickLabel.Text = "Costo + Markup (motor)";

        // Handlers are attached only after the seeded values above are written, so those writes
        // are not counted as user edits. NameBox gets two handlers: one records manual edits, the
        // other refreshes the live state.
        NameBox.TextChanged += OnProjectNameChanged;
        NameBox.TextChanged += (_, _) => OnLiveStateChanged();
        ClientBox.TextChanged += (_, _) => OnLiveStateChanged();
        LocationBox.TextChanged += (_, _) => OnLiveStateChanged();
        CodeBox.TextChanged += OnCodeChanged;
        FolderBox.TextChanged += OnFolderChanged;
        UfBox.TextChanged += OnUfTextChanged;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
            // OnCurrencyChanged is filtered out during construction, so a currency restored as UF
            // from preferences starts its fetch here instead.
            if (string.Equals(Currency, "UF", StringComparison.OrdinalIgnoreCase)) StartUfFetch();
            UpdateSummary();
            UpdateValidation();
        };

        // From here on the XAML selection handlers may run; the explicit calls below align the UF
        // row, summary and validation with the seeded values.
        _uiReady = true;
        ApplyCurrencyVisibility();
        UpdateSummary();
        UpdateValidation();
    }

    private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while the constructor sets ItemsSource and SelectedItem are
        // ignored until _uiReady.
        if (!_uiReady) return;
        UpdateSummary();
        UpdateValidation();
    }

    private void OnCurrencyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady) return;
        ApplyCurrencyVisibility();
        // StartUfFetch allows one fetch per dialog, so switching away from UF and back does not
        // fetch again.
        if (string.Equals(Currency, "UF", StringComparison.OrdinalIgnoreCase)) StartUfFetch();
        OnLiveStateChanged();
    }

    /// <summary>Oculta la fila de UF para CLP/USD/EUR. Se invoca en boot y en cada cambio de moneda.</summary>
    private void ApplyCurrencyVisibility()
    {
        UfRow.Visibility = string.Equals(Currency, "UF", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnPolicyChanged(object sender, RoutedEventArgs e)
    {
        // Ignores Checked events raised while InitializeComponent is still running.
        if (!IsInitialized) return;
        // The first checked radio button in this order wins; if none of the five is checked, the
        // policy falls back to CostPlusMarkup.
        _selectedPolicy = PolicyTargetPrice.IsChecked == true ? ClosingPolicyType.TargetPrice
                         : PolicyLumpSumEpc.IsChecked == true ? ClosingPolicyType.LumpSumEpc
                         : PolicyCostPlusFee.IsChecked == true ? ClosingPolicyType.CostPlusFee
                         : PolicyUnitPricePure.IsChecked == true ? ClosingPolicyType.UnitPricePure
                         : PolicyGainsharePainshare.IsChecked == true ? ClosingPolicyType.GainsharePainshare
                         : ClosingPolicyType.CostPlusMarkup;

        // Only policies that take a numeric parameter show the parameter panel, each with its own
        // label and default text; BuildClosingPolicy checks this panel's visibility before reading
        // the box.
        switch (_selectedPolicy)
        {
            case ClosingPolicyType.TargetPrice:
                PolicyParamLabel.Text = "Precio objetivo (CLP)";
                PolicyParamBox.Text = "0";
                PolicyParamPanel.Visibility = Visibility.Visible;
                break;
            case ClosingPolicyType.LumpSumEpc:
                PolicyParamLabel.Text = "Contingencia mínima (%)";
                PolicyParamBox.Text = "15";
                PolicyParamPanel.Visibility = Visibility.Visible;
                break;
            case ClosingPolicyType.CostPlusFee:
                // The "greater than 100" rule in this label is applied in the static
                // BuildClosingPolicy, which reads the same number as either a percentage or an
                // amount.
                PolicyParamLabel.Text = "Fee (% del costo, o monto en CLP si es mayor a 100)";
                PolicyParamBox.Text = "8";
                PolicyParamPanel.Visibility = Visibility.Visible;
                break;
            case ClosingPolicyType.GainsharePainshare:
                PolicyParamLabel.Text = "Costo objetivo (CLP)";
                PolicyParamBox.Text = "0";
                PolicyParamPanel.Visibility = Visibility.Visible;
                break;
            default:
                PolicyParamPanel.Visibility = Visibility.Collapsed;
                break;
        }

        PolicyQuickLabel.Text = _selectedPolicy switch
        {
            ClosingPolicyType.CostPlusMarkup => "Costo + Markup (motor)",
            ClosingPolicyType.TargetPrice => "Precio Objetivo",
            ClosingPolicyType.LumpSumEpc => "Suma Alzada / EPC",
            ClosingPolicyType.CostPlusFee => "Costo + Fee",
            ClosingPolicyType.UnitPricePure => "Precio Unitario Puro",
            ClosingPolicyType.GainsharePainshare => "Gainshare / Painshare",
            _ => ""
        };
    }

    public ClosingPolicySelection BuildClosingPolicy()
    {
        decimal param = 0;
        // With the panel hidden (CostPlusMarkup, UnitPricePure) the parameter stays 0. The box is
        // parsed with the invariant culture, so a comma counts as a thousands separator ("8,5"
        // reads as 85) and unparsable text leaves 0.
        if (PolicyParamPanel.Visibility == Visibility.Visible)
        {
            decimal.TryParse(PolicyParamBox.Text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out param);
        }
        return BuildClosingPolicy(_selectedPolicy, param);
    }

    public static ClosingPolicySelection BuildClosingPolicy(ClosingPolicyType policy, decimal param)
    {
        // Negative inputs are raised to 0 first; starting from the default selection keeps fields
        // unrelated to the chosen policy at their defaults.
        param = Math.Max(0m, param);
        var selection = ClosingPolicySelection.Default();
        selection.Policy = policy;
        switch (policy)
        {
            case ClosingPolicyType.TargetPrice:
                selection.TargetPriceClp = param;
                break;
            case ClosingPolicyType.LumpSumEpc:
                // Contingency is a percentage, so it is also capped at 100: an input of 150 stores
                // 100.
                selection.LumpSumMinRiskPct = Math.Clamp(param, 0m, 100m);
                break;
            case ClosingPolicyType.CostPlusFee:
                // Above 100 the value is a fixed CLP fee, otherwise a percentage: 8 sets FeePct =
                // 8, 2500000 sets FeeClp = 2500000, and exactly 100 is still a percentage.
                if (param > 100m)
                    selection.FeeClp = param;
                else
                    selection.FeePct = param;
                break;
            case ClosingPolicyType.GainsharePainshare:
                selection.TargetCostClp = param;
                break;
        }
        return selection;
    }

    private async void StartUfFetch()
    {
        // The flag is set before the first await, so a second call during the request returns
        // immediately; it is never reset, even when the fetch fails.
        if (_ufFetchStarted) return;
        _ufFetchStarted = true;
        try
        {
            var client = new UfRateService();
            var uf = await client.GetUfHoyAsync(CancellationToken.None);
            // If the continuation does not resume on the UI thread, the value is marshalled
            // through the dispatcher before UfBox is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ApplyUfValue(uf.ValorClp));
                return;
            }
            ApplyUfValue(uf.ValorClp);
        }
        catch (Exception)
        {
            // Network error / bad response: silent fallback, the flow keeps working with
            // the manually typed (or blank) UF box.
        }
    }

    private void ApplyUfValue(decimal valorClp)
    {
        // Once the user has typed in the UF box, fetched values are discarded. _updatingUf,
        // restored in finally, makes OnUfTextChanged skip this write; N2 with the current culture
        // matches the culture UfValueClp parses with.
        if (_ufUserEdited) return;
        _updatingUf = true;
        try
        {
            UfBox.Text = valorClp.ToString("N2", CultureInfo.CurrentCulture);
        }
        finally
        {
            _updatingUf = false;
        }
    }

    private void OnProjectNameChanged(object sender, TextChangedEventArgs e)
    {
        // Writes from ApplyProjectNameFromFolder are excluded; any other change, including
        // clearing the box, marks the name as user-edited.
        if (_updatingProjectName)
            return;

        _projectNameUserEdited = true;
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // A user edit hides the suggested-code hint and stops folder browsing from regenerating
        // the code; programmatic writes leave both alone, and either way the live state refreshes.
        if (!_updatingCode)
        {
            _codeUserEdited = true;
            CodeHintBlock.Visibility = Visibility.Collapsed;
        }
        OnLiveStateChanged();
    }

    private void OnFolderChanged(object sender, TextChangedEventArgs e)
    {
        // Al cambiar de carpeta el FileName real cambia, así que toda la sección de summary y validación debe recalcularse.
        OnLiveStateChanged();
    }

    private void OnUfTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only user typing sets _ufUserEdited; writes from ApplyUfValue return here before the
        // live refresh.
        if (_updatingUf) return;
        _ufUserEdited = true;
        OnLiveStateChanged();
    }

    private void OnLiveStateChanged()
    {
        UpdateSummary();
        UpdateValidation();
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        // OpenFileDialog serves as a folder picker: existence and name checks are relaxed and the
        // placeholder name "." lets the user confirm a folder, whose path is then taken as the
        // directory part of the returned file name.
        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar carpeta destino",
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = ".",
            Filter = "Carpeta|.",
            ValidateNames = false,
            InitialDirectory = FolderBox.Text
        };

        if (dialog.ShowDialog() != true)
            return;

        var selectedFolder = Path.GetDirectoryName(dialog.FileName);
        if (string.IsNullOrWhiteSpace(selectedFolder))
            return;

        // Setting FolderBox.Text fires OnFolderChanged, refreshing summary and validation before
        // the name and code below change; those later writes trigger their own refreshes.
        FolderBox.Text = selectedFolder;
        ApplyProjectNameFromFolder(selectedFolder);

        // Regeneramos el código sugerido según los archivos de la carpeta elegida.
        if (!_codeUserEdited)
        {
            // Regeneration happens only while the user has not typed a code; _updatingCode keeps
            // OnCodeChanged from counting this write as a user edit.
            CodeHintBlock.Visibility = Visibility.Visible;
            _updatingCode = true;
            CodeBox.Text = GenerateNextProjectCode(selectedFolder);
            _updatingCode = false;
        }
    }

    /// <summary>
    /// Sincronización unidireccional: el nombre del proyecto sigue a la carpeta destino,
    /// pero solo mientras el usuario no lo haya editado manualmente.
    /// </summary>
    private void ApplyProjectNameFromFolder(string selectedFolder)
    {
        // A user-edited name is kept unless it has been cleared, in which case the folder name
        // fills it again.
        if (_projectNameUserEdited && !string.IsNullOrWhiteSpace(NameBox.Text))
            return;

        // DirectoryInfo.Name gives the last path segment, e.g. a folder ending in "Torre Norte"
        // yields "Torre Norte".
        var folderName = new DirectoryInfo(selectedFolder).Name.Trim();
        if (string.IsNullOrWhiteSpace(folderName))
            return;

        _updatingProjectName = true;
        NameBox.Text = folderName;
        _updatingProjectName = false;
    }

    private void OnCopyCode(object sender, RoutedEventArgs e)
    {
        // Copies the upper-cased code; nothing is copied when the code is blank.
        var code = ProjectCode;
        if (string.IsNullOrWhiteSpace(code)) return;
        Clipboard.SetText(code);
    }

    private void OnRegenCode(object sender, RoutedEventArgs e)
    {
        // Clearing the user-edited flag lets later folder browses regenerate the code again; the
        // number is computed from the folder currently typed in the box.
        _codeUserEdited = false;
        CodeHintBlock.Visibility = Visibility.Visible;
        _updatingCode = true;
        CodeBox.Text = GenerateNextProjectCode(TargetFolder);
        _updatingCode = false;
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter acts like clicking Create, but only while the button is enabled; OnCreate
        // still runs its own checks.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && CreateBtn.IsEnabled)
        {
            OnCreate(CreateBtn, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Genera el siguiente código libre en una carpeta: revisa los .qce con el patrón
    /// prefijo + número + "A" + año en curso y sugiere el número siguiente, prefiriendo
    /// el prefijo por defecto.
    /// </summary>
    public static string GenerateNextProjectCode(string folder)
    {
        // Only files from the current year count, so numbering restarts at 001 each year.
        var year = DateTime.Now.Year;
        var maxDefault = 0;
        var maxOther = 0;
        var otherPrefix = DefaultCodePrefix;

        try
        {
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.qce"))
                {
                    var match = ProjectCodeRegex.Match(Path.GetFileNameWithoutExtension(file));
                    // A file is skipped when its stem does not match, a number fails to parse, the
                    // number is already 9999 or the year differs.
                    if (!match.Success
                        || !int.TryParse(match.Groups["num"].Value, out var num)
                        || !int.TryParse(match.Groups["yr"].Value, out var yr)
                        || num >= 9999
                        || yr != year)
                        continue;

                    // Prefixes are compared upper-cased, so a file starting with "pel" counts
                    // toward the default prefix.
                    var prefix = match.Groups["pre"].Value.ToUpperInvariant();
                    if (prefix == DefaultCodePrefix)
                    {
                        maxDefault = Math.Max(maxDefault, num);
                    }
                    else if (num > maxOther)
                    {
                        // For other prefixes only the single highest number is tracked with its
                        // prefix; on a tie the first file seen keeps its prefix.
                        maxOther = num;
                        otherPrefix = prefix;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Any IO error during the scan keeps the maxima found so far. Example: PEL004, PEL011 and
        // XY020 for this year give PEL012; only XY020 gives XY021; no matches give PEL001. The
        // :000 format pads to three digits, so 1000 and above print in full.
        if (maxDefault > 0)
            return $"{DefaultCodePrefix}{maxDefault + 1:000}A{year}";
        if (maxOther > 0)
            return $"{otherPrefix}{maxOther + 1:000}A{year}";
        return $"{DefaultCodePrefix}001A{year}";
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // Checks run in order and stop at the first failure, setting the message and focusing the
        // related control; the dialog closes only when all pass.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ValidationError = "Debe ingresar un nombre para el proyecto.";
            NameBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(FolderBox.Text) || !Directory.Exists(FolderBox.Text))
        {
            ValidationError = "Debe seleccionar una carpeta destino válida.";
            BrowseFolderBtn.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(CodeBox.Text))
        {
            ValidationError = "Debe ingresar un código de proyecto (sugerencia: Regenerar).";
            CodeBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(FileName))
        {
            ValidationError = "El código no produce un nombre de archivo .qce válido; cámbielo o regenérelo.";
            CodeBox.Focus();
            return;
        }

        ValidationError = null;
        // Setting DialogResult closes the modal dialog; the caller then reads the public
        // properties.
        DialogResult = true;
    }

    private void UpdateSummary()
    {
        // Each summary line is rebuilt from the current control values, with blanks shown as a
        // dash or "Sin nombre".
        SummaryNameBlock.Text = string.IsNullOrWhiteSpace(ProjectName) ? "Sin nombre" : ProjectName;
        SummaryClientBlock.Text = string.IsNullOrWhiteSpace(Client) ? "—" : Client;
        SummaryLocationBlock.Text = string.IsNullOrWhiteSpace(Location) ? "—" : Location;
        SummaryCurrencyBlock.Text = Currency;
        if (string.Equals(Currency, "UF", StringComparison.OrdinalIgnoreCase))
        {
            // The UF value is appended only when the currency is UF and the box parses to a
            // positive number.
            var uf = UfValueClp;
            SummaryCurrencyBlock.Text = Currency + (uf is { } v
                ? " · Valor UF " + v.ToString("N2", CultureInfo.CurrentCulture)
                : "");
        }

        // With no template selected, the template lines keep their previous text.
        if (SelectedTemplate is { } template)
        {
            var norma = string.IsNullOrWhiteSpace(template.NormaSec) ? "" : "Norma: " + template.NormaSec;
            SummarySubtitleBlock.Text = template.Subtitulo;
            SummaryTemplateBlock.Text = template.Nombre;
            SummaryNormaBlock.Text = norma;
            SummaryNormaBadge.Visibility = string.IsNullOrWhiteSpace(norma) ? Visibility.Collapsed : Visibility.Visible;
            // Blank templates say they start from zero; others show their base item count.
            SummaryPartidasBlock.Text = template.EsEnBlanco ? "Se parte de cero" : $"{template.PartidasCount} partidas base";
        }

        var codeText = ProjectCode;
        SummaryCodeBlock.Text = string.IsNullOrWhiteSpace(codeText) ? "—" : codeText;
        SummaryFolderBlock.Text = string.IsNullOrWhiteSpace(TargetFolder) ? "—" : TargetFolder;
        SummaryFileBlock.Text = string.IsNullOrWhiteSpace(FileName) ? "—" : FileName;
    }

    private void UpdateValidation()
    {
        // Name, code and folder decide whether Create is enabled; an existing file with the same
        // name only changes the code chip.
        var nameOk = !string.IsNullOrWhiteSpace(ProjectName);
        var codeOk = !string.IsNullOrWhiteSpace(ProjectCode);
        var folderOk = !string.IsNullOrWhiteSpace(TargetFolder) && Directory.Exists(TargetFolder);
        var fileName = FileName;
        var fileExists = folderOk
        	&& !string.IsNullOrWhiteSpace(fileName)
        	&& File.Exists(Path.Combine(TargetFolder, fileName));

        SetLiveChip(ChipNameDot, ChipNameText, nameOk, "Nombre");
        // When the code maps to a file already in the folder, the chip gets a false state plus
        // warning text, which SetLiveChip shows in amber; otherwise it is green or red by whether
        // a code exists.
        if (codeOk && fileExists)
        	SetLiveChip(ChipCodeDot, ChipCodeText, !fileExists, "Código único", "El archivo ya existe");
        else
        	SetLiveChip(ChipCodeDot, ChipCodeText, codeOk, "Código único");
        SetLiveChip(ChipFolderDot, ChipFolderText, folderOk, "Carpeta destino");

        StepDotIdentidad.Fill = Chip(nameOk ? ChipState.Ok : ChipState.Error);
        StepDotPlantilla.Fill = Chip(SelectedTemplate is not null ? ChipState.Ok : ChipState.Error);
        // The file step uses amber rather than red when folder or code is missing.
        StepDotArchivo.Fill = Chip(folderOk && codeOk ? ChipState.Ok : ChipState.Warn);

        CreateBtn.IsEnabled = nameOk && codeOk && folderOk;
    }

    private void SetLiveChip(Ellipse dot, TextBlock text, bool okState, string okText, string? warnText = null)
    {
        // A failed state with warning text renders amber with that text; a failed state without
        // one renders red with the normal label.
        if (!okState && warnText is not null)
        {
            dot.Fill = Chip(ChipState.Warn);
            text.Text = warnText;
            return;
        }
        dot.Fill = Chip(okState ? ChipState.Ok : ChipState.Error);
        text.Text = okText;
    }

    /// <summary>
    /// States map to theme brushes found by resource lookup; any state other than Ok or Warn falls
    /// to the danger brush.
    /// </summary>
    private Brush Chip(ChipState state) => state switch
    {
        ChipState.Ok => ResourceBrush("Brush.Green"),
        ChipState.Warn => ResourceBrush("Brush.AmberRisk"),
        _ => ResourceBrush("Brush.Danger")
    };

    /// <summary>
    /// A missing or non-brush resource yields a transparent brush instead of null.
    /// </summary>
    private Brush ResourceBrush(string key) =>
        TryFindResource(key) as Brush ?? Brushes.Transparent;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // CallerMemberName supplies the calling member's name, so the ValidationError setter
        // raises a change for "ValidationError".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private enum ChipState { Ok, Warn, Error }
}
