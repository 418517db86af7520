namespace MileTo.Wpf.Infrastructure;

/// <summary>
/// Formato monetario CLP de la aplicación: prefijo "$ " y monto sin decimales con el separador
/// de miles de la cultura actual.
/// </summary>
public static class CurrencyFormat
{
    /// <summary>Formatea un monto como moneda CLP (sin decimales): <c>$ 1.234.567</c> en cultura es-CL.</summary>
    public static string Clp(decimal amount) => $"$ {amount:N0}";
}
