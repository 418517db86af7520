/*
 * Wraps one operational expense row for editing in the UI: the constructor copies the row's
 * fields, the setters check and store edits, and ToRow builds a new row from the current values.
 * Every setter first consults the optional canEdit delegate and returns without storing anything
 * when it denies editing. Numbers arrive either as decimals or through the text properties, which
 * parse typed text and then pass it to the decimal setters. Those setters clamp negatives to zero
 * and re-announce the total properties. After each stored change the owner's onChanged callback
 * runs.
 */
using System;
using System.Globalization;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

public sealed class GastoOpItemVm : ViewModelBase
{
    private readonly Action onChanged;
    private readonly Func<bool>? canEdit;
    private string concepto;
    private string unidad;
    private decimal cantidad;
    private decimal precioUnitarioClp;

    public GastoOpItemVm(
        GastoOperacionalItemRow row,
        Action onChanged,
        Func<bool>? canEdit = null)
    {
        // A blank or whitespace id is replaced by a new GUID in 32-hex-digit form, so ToRow always
        // returns a non-empty id that is the same on every call.
        Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id;
        concepto = row.Concepto ?? "";
        unidad = row.Unidad ?? "";
        cantidad = row.Cantidad;
        precioUnitarioClp = row.PrecioUnitarioClp;
        this.onChanged = onChanged;
        this.canEdit = canEdit;
    }

    /// <summary>
    /// With no delegate every edit is allowed; the delegate is called on each set, so editability
    /// can change while the item lives.
    /// </summary>
    private bool AllowEdit => canEdit?.Invoke() ?? true;

    public string Id { get; }

    public string Concepto
    {
        get => concepto;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref concepto, value ?? ""))
            {
                onChanged();
            }
        }
    }

    public string Unidad
    {
        get => unidad;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            if (SetProperty(ref unidad, value ?? ""))
            {
                onChanged();
            }
        }
    }

    public decimal Cantidad
    {
        get => cantidad;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            // Negative input is stored as zero, so Total and IsZeroTotal never see a negative
            // quantity.
            var clamped = Math.Max(0m, value);
            if (SetProperty(ref cantidad, clamped))
            {
                OnPropertyChanged(nameof(CantidadTexto));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalLabel));
                OnPropertyChanged(nameof(IsZeroTotal));
                onChanged?.Invoke();
            }
        }
    }

    public string CantidadTexto
    {
        // Whole quantities are shown with the culture's group separator; fractional ones are shown
        // without grouping and with at most two decimals, so 1234.567 displays as 1234.57 in the
        // culture's decimal mark.
        get => cantidad == decimal.Truncate(cantidad)
            ? cantidad.ToString("N0", CultureInfo.CurrentCulture)
            : cantidad.ToString("0.##", CultureInfo.CurrentCulture);
        set
        {
            if (!AllowEdit)
            {
                // Raising the notice without changing anything makes the bound box reread the
                // getter, which discards the rejected text.
                OnPropertyChanged(nameof(CantidadTexto));
                return;
            }

            if (!TryParseCantidad(value, out var parsed))
            {
                OnPropertyChanged(nameof(CantidadTexto));
                return;
            }

            Cantidad = parsed;
            // When the parsed value equals the stored one, the Cantidad setter raises nothing, so
            // this raise is still needed to reformat the box, for example "1234,0" back to the N0
            // form.
            OnPropertyChanged(nameof(CantidadTexto));
        }
    }

    public decimal PrecioUnitarioClp
    {
        get => precioUnitarioClp;
        set
        {
            if (!AllowEdit)
            {
                return;
            }

            var clamped = Math.Max(0m, value);
            if (SetProperty(ref precioUnitarioClp, clamped))
            {
                OnPropertyChanged(nameof(PrecioTexto));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalLabel));
                OnPropertyChanged(nameof(IsZeroTotal));
                onChanged?.Invoke();
            }
        }
    }

    public string PrecioTexto
    {
        get => precioUnitarioClp.ToString("N0", CultureInfo.CurrentCulture);
        set
        {
            if (!AllowEdit)
            {
                OnPropertyChanged(nameof(PrecioTexto));
                return;
            }

            if (!TryParseClp(value, out var parsed))
            {
                OnPropertyChanged(nameof(PrecioTexto));
                return;
            }

            PrecioUnitarioClp = decimal.Round(parsed, 0, MidpointRounding.AwayFromZero);
            OnPropertyChanged(nameof(PrecioTexto));
        }
    }

    /// <summary>
    /// Math.Round on a decimal rounds halves to even, so 0.5 units at 5 CLP gives 2.5 and a Total
    /// of 2.
    /// </summary>
    public decimal Total => Math.Round(Cantidad * PrecioUnitarioClp);

    public string TotalLabel => CurrencyFormat.Clp(Total);

    /// <summary>
    /// Both factors are clamped at zero, so this is true only when the rounded product is zero, for
    /// example 0.1 units at 3 CLP.
    /// </summary>
    public bool IsZeroTotal => Total <= 0m;

    public GastoOperacionalItemRow ToRow() => new()
    {
        Id = Id,
        Concepto = Concepto,
        Unidad = Unidad,
        Cantidad = Cantidad,
        PrecioUnitarioClp = PrecioUnitarioClp
    };

    /// <summary>
    /// Empty input parses as zero. With more than one dot, dots are treated as thousands separators
    /// and the comma as the decimal mark, so "1.234.567,5" becomes 1234567.5. A lone dot or comma that
    /// is the current culture's group separator and is followed by exactly three digits is dropped, as
    /// the N0 display writes it. Otherwise a single dot stays a decimal point, so "1.5" is 1.5 and
    /// "1,5" is also 1.5.
    /// </summary>
    private static bool TryParseCantidad(string? text, out decimal value)
    {
        value = 0m;
        var compact = (text ?? "").Trim().Replace(" ", "");
        if (compact.Length == 0)
        {
            return true;
        }

        var dotCount = 0;
        foreach (var c in compact)
        {
            if (c == '.')
            {
                dotCount++;
            }
        }

        // With a dot group separator, "1.234" has its dot at index 1 and length 5, and 5 - 1 = 4
        // drops the dot to give 1234. "1.5" keeps its dot and parses as 1.5.
        var group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        var sep = compact.IndexOfAny(new[] { '.', ',' });
        if (dotCount > 1)
        {
            compact = compact.Replace(".", "");
        }
        else if (group.Length == 1
            && sep >= 0
            && sep == compact.LastIndexOfAny(new[] { '.', ',' })
            && compact[sep] == group[0]
            && compact.Length - sep == 4)
        {
            compact = compact.Remove(sep, 1);
        }

        compact = compact.Replace(',', '.');
        return decimal.TryParse(compact, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseClp(string? text, out decimal value)
    {
        value = 0m;
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return true;
        }

        // Only digits are kept, so symbols, spaces, signs and separators vanish: "$ 1.234" parses
        // as 1234, and text with no digit fails.
        var digits = new char[trimmed.Length];
        var n = 0;
        foreach (var ch in trimmed)
        {
            if (char.IsDigit(ch))
            {
                digits[n++] = ch;
            }
        }

        if (n == 0)
        {
            return false;
        }

        return decimal.TryParse(new string(digits, 0, n), NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
