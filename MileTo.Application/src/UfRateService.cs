/*
 * Fetches the current UF value in pesos from a public JSON endpoint and turns it into a value and
 * a date. GetUfHoyAsync downloads the text and hands it to Parse. Parse accepts a single object or
 * several array layouts and reads each entry through TryReadValor and ReadFecha. The parameterless
 * constructor uses one static client with a ten-second timeout, shared by all instances. Parse
 * throws InvalidDataException when it finds no positive value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MileTo;

/// <summary>
/// Resultado de una consulta de UF desde el endpoint público mindicador.cl.
/// </summary>
public sealed record UfRateResult(decimal ValorClp, DateTime Fecha);

/// <summary>
/// Obtiene el valor de la UF desde una fuente pública gratuita (mindicador.cl).
/// </summary>
public sealed class UfRateService
{
    private const string EndpointUrl = "https://mindicador.cl/api/uf";
    /// <summary>
    /// Created once for the type, so instances built with the parameterless constructor reuse one
    /// client instead of opening their own.
    /// </summary>
    private static readonly HttpClient SharedClient = CreateSharedClient();

    private readonly HttpClient http;

    public UfRateService() : this(SharedClient)
    {
    }

    public UfRateService(HttpClient http)
    {
        this.http = http;
    }

    public async Task<UfRateResult> GetUfHoyAsync(CancellationToken cancellationToken = default)
    {
        // Network failures, non-success status codes and timeouts surface as exceptions from
        // GetStringAsync. Malformed JSON makes JsonDocument.Parse throw inside Parse.
        var json = await http.GetStringAsync(EndpointUrl, cancellationToken).ConfigureAwait(false);
        return Parse(json);
    }

    /// <summary>
    /// Parsea el JSON de mindicador.cl. Tolera estas formas de respuesta:
    /// 1) { "uf": { "valor": ..., "fecha": ... } }
    /// 2) { "uf": [ { "valor": ..., "fecha": ... }, ... ] }
    /// 3) { "serie": [ { "valor": ..., "fecha": ... }, ... ] }
    /// 4) [ { "valor": ..., "fecha": ... }, ... ]
    /// En las series se toma el valor válido con la fecha más reciente.
    /// </summary>
    public static UfRateResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // In the single-object form the value must be positive, and a missing or unreadable date
        // is replaced by today's date.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("uf", out var single) && single.ValueKind == JsonValueKind.Object)
        {
            if (!TryReadValor(single, out var valor) || valor <= 0)
            {
                throw new InvalidDataException("La respuesta no incluye un valor de UF válido.");
            }

            var fecha = ReadFecha(single);
            return new UfRateResult(valor, fecha == default ? DateTime.Today : fecha);
        }

        // The layouts are tried in a fixed order: an "uf" array, then a "serie" array, then a root
        // array.
        JsonElement array;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("uf", out var serieSingle)
            && serieSingle.ValueKind == JsonValueKind.Array)
        {
            array = serieSingle;
        }
        else if (root.ValueKind == JsonValueKind.Object
                 && root.TryGetProperty("serie", out var serieArr)
                 && serieArr.ValueKind == JsonValueKind.Array)
        {
            array = serieArr;
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            array = root;
        }
        else
        {
            throw new InvalidDataException("Respuesta sin datos de UF (formato inesperado).");
        }

        decimal bestValor = 0m;
        DateTime bestFecha = DateTime.MinValue;
        // Keeps the valid entry with the latest date. If two entries share that date, the one seen
        // first is kept.
        foreach (var candidate in array.EnumerateArray())
        {
            if (candidate.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (!TryReadValor(candidate, out var valor) || valor <= 0)
            {
                continue;
            }

            var fecha = ReadFecha(candidate);
            // The bestValor check lets the first valid entry win even when it has no date. Because
            // an undated entry carries the minimum date, any later dated entry replaces it.
            if (bestValor <= 0 || fecha > bestFecha)
            {
                bestValor = valor;
                bestFecha = fecha;
            }
        }

        if (bestValor <= 0)
        {
            throw new InvalidDataException("La respuesta no incluye un valor de UF válido.");
        }

        // ReadFecha's default equals DateTime.MinValue, so a winning entry with no date is stamped
        // with today's date.
        if (bestFecha == DateTime.MinValue)
        {
            bestFecha = DateTime.Today;
        }

        return new UfRateResult(bestValor, bestFecha);
    }

    private static bool TryReadValor(JsonElement item, out decimal valor)
    {
        valor = 0m;
        if (!item.TryGetProperty("valor", out var prop))
        {
            return false;
        }

        // El valor puede venir como número o como texto (con coma como separador decimal).
        if (prop.ValueKind == JsonValueKind.Number)
        {
            return prop.TryGetDecimal(out valor);
        }

        if (prop.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var raw = prop.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Trim();
        // When both separators appear, dots are read as thousands and the comma as the decimal
        // mark, so "38.123,45" becomes "38123.45". Otherwise commas turn into dots, so "38123,45"
        // becomes 38123.45.
        if (raw.Contains('.') && raw.Contains(','))
        {
            // Asumimos formato CL/EU: '.' miles, ',' decimales
            raw = raw.Replace(".", "").Replace(",", ".");
        }
        else
        {
            raw = raw.Replace(",", ".");
        }

        // The invariant culture with NumberStyles.Number accepts surrounding whitespace, a sign
        // and a dot as the decimal point.
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
    }

    private static DateTime ReadFecha(JsonElement item)
    {
        // A missing, non-string, blank or unparseable date all return default, which callers read
        // as "no date".
        if (!item.TryGetProperty("fecha", out var prop) || prop.ValueKind != JsonValueKind.String)
        {
            return default;
        }

        var raw = prop.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return default;
        }

        // RoundtripKind keeps the kind given by the text, so a trailing "Z" yields a UTC time.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : default;
    }

    private static HttpClient CreateSharedClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        // Every request sent through the shared client carries this User-Agent product token.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MileTo");
        return client;
    }
}
