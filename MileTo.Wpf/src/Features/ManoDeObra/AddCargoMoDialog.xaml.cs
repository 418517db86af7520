/*
 * Shows a modal dialog that collects a new labor position and hands it back through Result when
 * the user accepts. Indirect positions also get a headcount and a work fraction. The constructor
 * sets texts and the visibility of the indirect-only fields from the isDirecta flag, then seeds
 * the tag and the salary. While the user types a name, a tag is derived from it until the user
 * edits the tag box directly, and two flags tell programmatic tag writes apart from user edits.
 * Accept checks the name, then the tag (including a uniqueness callback from the caller), then the
 * salary and, for indirect positions, headcount and fraction, stopping at the first failure.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.ManoDeObra;

public partial class AddCargoMoDialog : Window
{
    /// <summary>
    /// Chilean Spanish culture, used only to format the salary with group separators, so 1500000 is
    /// shown as "1.500.000".
    /// </summary>
    private static readonly CultureInfo EsCl = CultureInfo.GetCultureInfo("es-CL");
    
    /// <summary>
    /// Fixed in the constructor. It picks the keyword rules for tags and decides whether headcount
    /// and fraction are read on accept.
    /// </summary>
    private readonly bool isDirecta;
    /// <summary>
    /// Caller-supplied predicate that receives the trimmed, upper-cased tag. A true result blocks
    /// accept.
    /// </summary>
    private readonly Func<string, bool> tagExistsCheck;
    /// <summary>
    /// Set on the first user edit of the tag box and never reset, so after that, name changes no
    /// longer overwrite the tag.
    /// </summary>
    private bool tagManuallyEdited;
    /// <summary>
    /// Raised only around programmatic writes to TagBox, so OnTagTextChanged does not mistake those
    /// writes for user edits.
    /// </summary>
    private bool updatingTagAutomatically;

    /// <summary>
    /// Stays null unless accept passes every check. It is filled just before DialogResult becomes
    /// true, so callers should read it only after a true result.
    /// </summary>
    public AddCargoMoDialogResult? Result { get; private set; }

    public AddCargoMoDialog(bool isDirecta, string suggestedTag, decimal defaultSueldo, Func<string, bool> tagExistsCheck)
    {
        this.isDirecta = isDirecta;
        this.tagExistsCheck = tagExistsCheck;

        // The named controls used below exist only after InitializeComponent has run.
        InitializeComponent();

        if (isDirecta)
        {
            Title = "Agregar Puesto - MO Directa";
            HeaderTitleText.Text = "Nuevo Puesto (MO Directa)";
            HeaderSubtitleText.Text = "La dotación seguirá la curva del proyecto y el reparto proporcional de la Proyección MO.";
            IndirectaFieldsGrid.Visibility = Visibility.Collapsed;
            InfoText.Text = "💡 El puesto se integrará a la dotación de terreno, al reparto de la proyección mensual y a la indumentaria EPP.";
        }
        else
        {
            Title = "Agregar Puesto - MO Indirecta";
            HeaderTitleText.Text = "Nuevo Puesto (MO Indirecta)";
            HeaderSubtitleText.Text = "Puesto de supervisión o administración con dotación fija y fracción de dedicación a la obra.";
            IndirectaFieldsGrid.Visibility = Visibility.Visible;
            InfoText.Text = "💡 Puesto fijo todos los meses. La fracción (0..1) define qué porcentaje del sueldo y leyes se carga a esta obra.";
        }

        // Guarding the seeded tag keeps it from counting as a manual edit. Without the guard,
        // auto-generation from the name would be off from the start.
        updatingTagAutomatically = true;
        TagBox.Text = suggestedTag;
        updatingTagAutomatically = false;

        // The default is rounded to a whole number before formatting, so 850000.6 is shown as
        // "850.001".
        SueldoBox.Text = Math.Round(defaultSueldo).ToString("N0", EsCl);
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Enfocar el campo de nombre al abrir
        NombreBox.Focus();
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape cancels: a false DialogResult closes the modal dialog and leaves Result null.
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void OnTagTextChanged(object sender, TextChangedEventArgs e)
    {
        // Si el usuario modifica manualmente el tag, dejamos de generarlo automáticamente
        if (!updatingTagAutomatically)
        {
            tagManuallyEdited = true;
        }
    }

    private void OnNombreTextChanged(object sender, TextChangedEventArgs e)
    {
        // Once the user has typed a tag, names no longer touch it.
        if (tagManuallyEdited)
        {
            return;
        }

        var name = NombreBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Generar sigla automática basada en el nombre
        var autoTag = GenerateTagFromName(name, isDirecta);
        // A blank result never replaces the tag, and the write is guarded so it is not taken as a
        // manual edit.
        if (!string.IsNullOrWhiteSpace(autoTag))
        {
            updatingTagAutomatically = true;
            TagBox.Text = autoTag;
            updatingTagAutomatically = false;
        }
    }

    /// <summary>
    /// Keyword rules are checked on the lower-cased name in a fixed order, so the first match wins:
    /// "Ayudante de maestro" contains "maestro" and yields "M". With no keyword, the initials of
    /// the first two space-separated words are used, so "Jefe Obra" gives "JO". A single word gives
    /// its first two letters, so "Pintor" gives "PI". A one-letter single word falls back to "D" or
    /// "I".
    /// </summary>
    private static string GenerateTagFromName(string name, bool directa)
    {
        var n = name.ToLowerInvariant();
        
        // Reglas comunes para MO Directa
        if (directa)
        {
            if (n.Contains("maestro")) return "M";
            if (n.Contains("ayudante")) return "A";
            if (n.Contains("tecnico") || n.Contains("técnico")) return "TE";
            if (n.Contains("soldador")) return "SO";
            if (n.Contains("liniero")) return "LI";
        }
        else
        {
            // Reglas comunes para MO Indirecta
            if (n.Contains("administrador")) return "AD";
            if (n.Contains("supervisor")) return "SV";
            if (n.Contains("capataz")) return "CA";
            if (n.Contains("oficina")) return "OT";
            if (n.Contains("bodega")) return "BG";
            if (n.Contains("prevencion") || n.Contains("prevención")) return "PR";
            if (n.Contains("asistente")) return "AS";
            if (n.Contains("chofer") || n.Contains("conductor")) return "CH";
        }

        // Si tiene varias palabras, generar iniciales de las 2 primeras (ej: "Maestro Eléctrico" -> "ME")
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2)
        {
            return $"{words[0][0]}{words[1][0]}".ToUpperInvariant();
        }

        if (words.Length == 1 && words[0].Length >= 2)
        {
            return words[0].Substring(0, 2).ToUpperInvariant();
        }

        return directa ? "D" : "I";
    }

    private void OnSueldoGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }

    private void OnSueldoLostFocus(object sender, RoutedEventArgs e)
    {
        // On blur, only the digits are kept and then reformatted, so signs, separators and
        // decimals are dropped: "12,5" becomes "125". Text without digits, or digits too long for
        // a decimal, becomes "0".
        if (sender is not TextBox tb) return;
        
        var digits = new string(tb.Text.Where(char.IsDigit).ToArray());
        if (decimal.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var val))
        {
            tb.Text = Math.Round(val).ToString("N0", EsCl);
        }
        else
        {
            tb.Text = "0";
        }
    }

    private void OnAcceptClick(object sender, RoutedEventArgs e)
    {
        // Validar nombre
        var nombre = NombreBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(nombre))
        {
            WpfDialogService.Warning("Validación", "Debe ingresar el nombre del puesto.");
            NombreBox.Focus();
            return;
        }

        // Validar tag
        var tag = TagBox.Text?.Trim().ToUpperInvariant() ?? "";
        if (string.IsNullOrWhiteSpace(tag))
        {
            WpfDialogService.Warning("Validación", "Debe ingresar una sigla o tag para el puesto.");
            TagBox.Focus();
            return;
        }

        if (tagExistsCheck(tag))
        {
            WpfDialogService.Warning("Validación", $"La sigla '{tag}' ya está en uso por otro puesto. Ingrese una distinta.");
            TagBox.Focus();
            TagBox.SelectAll();
            return;
        }

        // Validar sueldo base
        var digits = new string((SueldoBox.Text ?? "").Where(char.IsDigit).ToArray());
        decimal sueldo = 0m;
        if (!string.IsNullOrWhiteSpace(digits))
        {
            if (decimal.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSueldo))
            {
                sueldo = Math.Max(0, parsedSueldo);
            }
        }

        // These defaults apply to direct positions, whose headcount and fraction fields are hidden
        // and never read.
        int dotacion = 1;
        decimal fraccion = 1m;

        if (!isDirecta)
        {
            // Validar dotación
            var dotText = DotacionBox.Text?.Trim() ?? "";
            // Non-integer text such as "2,5" is rejected, and so are negative numbers. Zero is
            // allowed.
            if (!int.TryParse(dotText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dotacion) || dotacion < 0)
            {
                WpfDialogService.Warning("Validación", "La dotación mensual debe ser un número entero mayor o igual a 0.");
                DotacionBox.Focus();
                return;
            }

            // Validar fracción
            var fracText = FraccionBox.Text?.Trim() ?? "";
            // Any negative return, such as the -1 passed as the second argument, is treated as
            // invalid input and blocks accept.
            fraccion = MoCargoEditorVm.ParseFraccion(fracText, -1m);
            if (fraccion < 0m)
            {
                WpfDialogService.Warning("Validación", "La fracción de obra debe ser un valor entre 0 y 1 (ej: 0,3 o 0.3 para 30%, 1 para 100%).");
                FraccionBox.Focus();
                return;
            }
        }

        Result = new AddCargoMoDialogResult
        {
            Nombre = nombre,
            Tag = tag,
            SueldoBase = sueldo,
            FraccionObra = isDirecta ? 1.0m : fraccion,
            Dotacion = dotacion
        };

        // Result is already filled when this closes the dialog with a true result.
        DialogResult = true;
    }
}
