using System.Globalization;

namespace MileTo;

/// <summary>
/// Servicio de dominio con la aritmética y el formato del desarrollo de una
/// partida medida línea a línea (ver <see cref="MeasurementLineRow"/>).
/// </summary>
public static class MeasurementLineService
{
    /// <summary>
    /// Calcula la parcial de una línea. Si el usuario escribió una fórmula en
    /// modo avanzado, evalúa esa expresión; en caso contrario, usa la
    /// multiplicación clásica de U×L×A×H (campos no nulos). Sin campos devuelve 0.
    /// </summary>
    public static decimal ComputeParcial(
        MeasurementLineRow? line,
        IReadOnlyDictionary<string, decimal>? variables = null)
    {
        // A null line contributes 0, so totals over lists containing nulls do not throw.
        if (line == null) return 0m;
        var sgn = line.Signo >= 0 ? 1 : -1;

        if (!string.IsNullOrWhiteSpace(line.FormulaParcial))
        {
            // An expression that fails to evaluate yields 0 silently. The total then drops that
            // line without any error surfacing here.
            var res = QuantityFormulaService.Evaluate(line.FormulaParcial, variables);
            if (!res.Success) return 0m;
            return sgn * res.Value;
        }

        // Compatibilidad con la aritmética fija anterior.
        decimal[] fields = { line.Unidades, line.Longitud, line.Anchura, line.Altura };
        // Zero fields are skipped rather than multiplied in. So 3 units × 2.5 length with width
        // and height empty gives 7.5, not 0.
        var nonZero = fields.Where(f => f != 0m).ToArray();
        if (nonZero.Length == 0) return 0m;
        var product = nonZero.Aggregate(1m, (acc, f) => acc * f);
        return sgn * product;
    }

    /// <summary>Cantidad total = suma de las parciales de todas las líneas.</summary>
    public static decimal ComputeTotal(
        IEnumerable<MeasurementLineRow>? lines,
        IReadOnlyDictionary<string, decimal>? variables = null)
        => lines == null ? 0m : lines.Sum(l => ComputeParcial(l, variables));

    /// <summary>
    /// Renderiza una línea en el formato de desarrollo estilo Presto/Excel:
    /// <c>[Comentario  ]±U×L×A×H = Parcial</c>. Los números usan la coma
    /// decimal de la cultura es-CL y hasta 3 decimales.
    /// </summary>
    public static string FormatPresto(
        MeasurementLineRow? line,
        IReadOnlyDictionary<string, decimal>? variables = null,
        CultureInfo? culture = null)
    {
        if (line == null) return string.Empty;
        culture ??= CultureInfo.GetCultureInfo("es-CL");
        // Formats with at most three decimals, so 1.2345 is shown as "1,235" in es-CL while the
        // total keeps full precision.
        string Num(decimal v) => v.ToString("0.###", culture);

        var parcial = ComputeParcial(line, variables);
        string core;
        if (!string.IsNullOrWhiteSpace(line.FormulaParcial))
        {
            core = line.FormulaParcial.Trim();
        }
        else
        {
            var factors = new List<string>();
            if (line.Unidades != 0m) factors.Add(Num(line.Unidades));
            if (line.Longitud != 0m) factors.Add(Num(line.Longitud));
            if (line.Anchura != 0m) factors.Add(Num(line.Anchura));
            if (line.Altura != 0m) factors.Add(Num(line.Altura));
            // Lists the same nonzero fields that ComputeParcial multiplies, so the text matches
            // the computed partial.
            core = factors.Count == 0 ? "0" : string.Join("×", factors);
        }

        // The minus sign is shown only for negative Signo, matching the sign rule in
        // ComputeParcial.
        var sign = line.Signo < 0 ? "-" : "";
        var comment = string.IsNullOrWhiteSpace(line.Comentario) ? string.Empty : line.Comentario.Trim() + "  ";
        return $"{comment}{sign}{core} = {Num(parcial)}";
    }

    /// <summary>
    /// Total por Área: agrupa las parciales por <c>Area</c> (vacío = "General")
    /// y devuelve la suma por área. Permite imputar las mediciones a comedores,
    /// CCM, pisos o bloques bajo un mismo ítem.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> TotalsByArea(
        IEnumerable<MeasurementLineRow>? lines,
        IReadOnlyDictionary<string, decimal>? variables = null)
    {
        // Keys are trimmed and case-sensitive, so "Piso 1" and "piso 1" are separate areas. Blank
        // areas merge with "General".
        if (lines == null) return new Dictionary<string, decimal>();
        return lines
            .GroupBy(l => string.IsNullOrWhiteSpace(l.Area) ? "General" : l.Area.Trim())
            .ToDictionary(g => g.Key, g => g.Sum(l => ComputeParcial(l, variables)));
    }
}
/// <summary>Tipos de antecedente técnico (plano, especificación, addenda, consulta o aclaración).</summary>
public static class AntecedenteTecnicoTipo
{
    public const string Plano = "Plano";
    public const string Especificacion = "Especificación";
    public const string Addenda = "Addenda";
    public const string Consulta = "Consulta";
    public const string Aclaracion = "Aclaración";
    public const string Otro = "Otro";

    public static readonly string[] All =
    {
        Plano, Especificacion, Addenda, Consulta, Aclaracion, Otro
    };
}
/// <summary>Disciplinas y sus prefijos estándar.</summary>
public static class AntecedenteDisciplina
{
    public const string Electricidad = "Electricidad";
    public const string CorrientesDebiles = "Corrientes débiles";
    public const string Telecomunicaciones = "Telecomunicaciones";
    public const string EspecificacionesTecnicas = "Especificaciones técnicas";
    public const string Arquitectura = "Arquitectura";

    /// <summary>
    /// Prefijo oficial para la disciplina indicada:
    /// ELE-, CD-, TEL-, ET-, ARQ-.
    /// </summary>
    public static string PrefixOf(string? disciplina) => disciplina switch
    {
        Electricidad           => "ELE-",
        CorrientesDebiles      => "CD-",
        Telecomunicaciones     => "TEL-",
        EspecificacionesTecnicas => "ET-",
        Arquitectura           => "ARQ-",
        _                      => "",
    };

    /// <summary>
    /// Devuelve el código con el prefijo de la disciplina. Si el código ya
    /// trae prefijo de OTRA disciplina, lo reemplaza. Si ya tiene el de la
    /// misma disciplina, deja tal cual.
    /// </summary>
    public static string ApplyCodigoPrefix(string? codigo, string? disciplina)
    {
        // For example, "CD-123" with Electricidad becomes "ELE-123"; "ele-5" stays as it is. With
        // no prefix for the discipline or an empty code, the trimmed code is returned unchanged.
        var c = (codigo ?? "").Trim();
        var pref = PrefixOf(disciplina);
        if (string.IsNullOrWhiteSpace(pref) || string.IsNullOrWhiteSpace(c)) return c;
        if (c.StartsWith(pref, StringComparison.OrdinalIgnoreCase)) return c;
        // Remover prefijo de otra disciplina si el código parece estar marcado:
        foreach (var d in All)
        {
            var dp = PrefixOf(d);
            if (string.IsNullOrEmpty(dp)) continue;
            if (!c.StartsWith(dp, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the first matching prefix is removed, along with any dashes, spaces or
            // underscores that follow it.
            c = c[dp.Length..].TrimStart('-', ' ', '_');
            break;
        }
        return pref + c;
    }

    public static readonly string[] All =
    {
        Electricidad, CorrientesDebiles, Telecomunicaciones,
        EspecificacionesTecnicas, Arquitectura
    };
}
public sealed class AntecedenteTecnicoRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Tipo del antecedente — ampliaba desde Plano/Especificacion con CONSULTA y ACLARACION
    /// a partir de V3.2.
    /// </summary>
    public string Tipo { get; set; } = AntecedenteTecnicoTipo.Plano;
    public string Codigo { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Descripcion { get; set; } = "";
    /// <summary>Disciplina del antecedente: Electricidad, Corrientes débiles, Telecomunicaciones,
    /// Especificaciones técnicas o Arquitectura.</summary>
    public string Disciplina { get; set; } = AntecedenteDisciplina.Electricidad;
    public DateTime FechaDocumento { get; set; } = DateTime.Today;
    public bool EsVigente { get; set; } = true;
    public string ResponsableRevision { get; set; } = "";
    public string Notas { get; set; } = "";
    /// <summary>
    /// V3.2 — Si <c>true</c>, el antecedente forma parte del ALCANCE/BASE de la cotización.
    /// Si <c>false</c>, queda como antecedente de contexto/trazabilidad.
    /// </summary>
    public bool IncluidoEnAlcance { get; set; }
    /// <summary>
    /// V3.2 — Si <c>true</c>, la línea modela una EXCLUSIÓN explícita (algo NO incluido
    /// aunque el plano/especificación lo sugiera).
    /// </summary>
    public bool EsExclusion { get; set; }
    /// <summary>
    /// V3.2 — Si <c>true</c>, la fila es un SUPUESTO profesional.
    /// </summary>
    public bool EsSupuesto { get; set; }
    /// <summary>
    /// V3.2 — Marca ítems que dependen de un pendiente enviado al mandante.
    /// </summary>
    public bool EsPendienteMandante { get; set; }
    /// <summary>
    /// V3.2 — Ruta opcional al archivo origen para trazabilidad.
    /// </summary>
    public string RutaArchivo { get; set; } = "";
    public DateTime RegistradoEn { get; set; } = AppClock.Now;
}

/// <summary>
/// Nivel de dificultad técnica del trabajo.
/// </summary>
public static class ApuNivelDificultad
{
    public const string Baja    = "Baja";
    public const string Normal  = "Normal";
    public const string Alta    = "Alta";
    public const string Extrema = "Extrema";

    public static readonly string[] All = { Baja, Normal, Alta, Extrema };
}

/// <summary>
/// Ubicación del trabajo.
/// </summary>
public static class ApuUbicacionLabor
{
    public const string Interior            = "Interior";
    public const string Altura              = "Altura";
    public const string Subterraneo          = "Subterráneo";
    public const string Facade              = "Fachada";
    public const string EspacioConfinado    = "Espacio confinado";

    public static readonly string[] All = { Interior, Altura, Subterraneo, Facade, EspacioConfinado };
}

/// <summary>
/// Recurso del APU (analítico HH/MO): cada fila es una línea de costo
/// (material, mano de obra, equipo, subcontrato u otro gasto) con su
/// rendimiento por unidad del ítem. El costo unitario del ítem = Σ(rend × precio).
/// </summary>
public sealed class ApuRecursoRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ApuTipoRecurso Tipo { get; set; } = ApuTipoRecurso.Material;
    public string CodigoMaterial { get; set; } = "";
    /// <summary>Alias de <see cref="CodigoMaterial"/>; null se guarda como vacío.</summary>
    public string Codigo
    {
        get => CodigoMaterial;
        set => CodigoMaterial = value ?? "";
    }
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    /// <summary>Consumo por unidad del ítem.</summary>
    public decimal Rendimiento { get; set; } = 1m;
    /// <summary>Cuadrilla de M.O. en formato RxD (ej: 1x0,5).</summary>
    public string Cuadrilla { get; set; } = "";
    /// <summary>Fuente del precio del recurso.</summary>
    public string FuentePrecio { get; set; } = "Lista de precios";

    /// <summary>Precio del recurso.</summary>
    public decimal PrecioUf { get; set; } = 0m;

    /// <summary>V3.2 — Rendimiento de mano de obra (HH por unidad).</summary>
    public decimal RendHH { get; set; } = 0m;

    /// <summary>V3.2 — Valor HH del recurso; si es mayor que 0 reemplaza al precio para MO/HH.</summary>
    public decimal ValorHHUf { get; set; } = 0m;

    /// <summary>Merma aplicada al recurso (% sobre costo base del recurso).</summary>
    public decimal MermaPct { get; set; } = 0m;

    /// <summary>Imprevistos a nivel de recurso (% sobre costo base + merma).</summary>
    public decimal ImprevistosPct { get; set; } = 0m;

    /// <summary>Alias descriptivo de Rendimiento: consumo por unidad del ítem.</summary>
    public decimal ConsumoUnitario => Rendimiento;

    /// <summary>Precio base usado por el recurso antes de merma e imprevistos. Para MO/HH con ValorHHUf &gt; 0 es ValorHHUf.</summary>
    public decimal PrecioBaseUf => (Tipo == ApuTipoRecurso.ManoObra || Tipo == ApuTipoRecurso.HH) && ValorHHUf > 0m
        ? ValorHHUf
        : PrecioUf;

    /// <summary>Costo base derivado del recurso (consumo × precio base).</summary>
    public decimal CostoBaseUf => Rendimiento * PrecioBaseUf;

    /// <summary>Costo por merma del recurso.</summary>
    public decimal MermaUf => CostoBaseUf * MermaPct / 100m;

    /// <summary>Costo por imprevistos del recurso.</summary>
    public decimal ImprevistosUf => (CostoBaseUf + MermaUf) * ImprevistosPct / 100m;

    /// <summary>Costo total de la línea APU (rendimiento × precio + merma + imprevistos).</summary>
    public decimal CostoUnitUf => CostoBaseUf + MermaUf + ImprevistosUf;

    /// <summary>
    /// V3.4 — Horas-Hombre unitarias del recurso.
    /// MO/HH: si RendHH&gt;0, HH unitarias = RendHH; de lo contrario HH = Rendimiento.
    /// Otros tipos: 0 (no aplican a HH).
    /// </summary>
    public decimal HHUnitarias =>
        Tipo != ApuTipoRecurso.ManoObra && Tipo != ApuTipoRecurso.HH
            ? 0m
            : (RendHH > 0m ? RendHH : Rendimiento);

    /// <summary>Nota libre del recurso.</summary>
    public string Nota { get; set; } = "";

    /// <summary>Proveedor sugerido del recurso.</summary>
    public string Proveedor { get; set; } = "";

    /// <summary>Fecha del precio del recurso para trazabilidad de vigencia.</summary>
    public DateTime FechaPrecio { get; set; } = DateTime.Today;

    /// <summary>
    /// Estado técnico del recurso.
    /// </summary>
    public string Estado { get; set; } = "OK";
}
