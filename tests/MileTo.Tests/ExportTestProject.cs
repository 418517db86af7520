using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;

namespace MileTo.Tests;

/// <summary>
/// A small project loaded into the backend's session, the export context built from it as the export
/// screen does, and readers of the files the exporters write.
/// </summary>
internal sealed class ExportTestProject
{
    public const string Name = "Edificio Los Aromos";
    public const string Client = "Inmobiliaria Sur";
    public const string Chapter = "Alimentadores";
    public const string Partida = "Canalización tablero general";
    public const string Material = "Cable THHN 2,5 mm2";

    public AppServices Services { get; } = new(new AppServicesBuilder().BuildProvider());
    public BudgetProjectSession Session { get; }

    public ExportTestProject()
    {
        Session = Services.ServiceProvider.GetRequiredService<BudgetProjectSession>();
        Session.NewProject("Ana Pérez");
        Session.InitializeProjectParameters(Name, Client, "Temuco", "CLP", ClosingPolicySelection.Default());
        Session.ValorUfClp = 39_000m;
        Session.Itemizado.Add(new ItemizadoRow { Id = "1", Item = "1", EsTitulo = true, Descripcion = Chapter });
        Session.Itemizado.Add(new ItemizadoRow { Id = "1.1", Item = "1.1", ParentId = "1", NivelJerarquico = 1, Descripcion = Partida, Unidad = "GL", Cantidad = 1m, CantidadOriginal = 1m });
        Session.Materiales.Add(new MaterialRow { Codigo = "CAB-25", Descripcion = Material, Unidad = "m", Categoria = "Conductores", MatClp = 850m, MoClp = 300m });
        Session.Cubicacion.Add(new CubicacionRow { ItemId = "1.1", Codigo = "CAB-25", Descripcion = Material, Unidad = "m", Categoria = "Conductores", Cantidad = 120m, MatClp = 850m, MoClp = 300m });
        // APU resource prices hold pesos, as the APU sheet reads them.
        Session.Apus.Add(new ApuRow
        {
            ItemId = "1.1", Descripcion = Partida, Unidad = "GL",
            Recursos = [new ApuRecursoRow { Tipo = ApuTipoRecurso.Material, CodigoMaterial = "CAB-25", Descripcion = Material, Unidad = "m", Rendimiento = 120m, PrecioUf = 850m }]
        });
    }

    /// <summary>The context of a complete export, as ExportPresenter builds it for the export screen.</summary>
    public ExportProjectContext Context()
        => Services.ServiceProvider.GetRequiredService<ExportPresenter>().BuildContext(
            ExportScopeMode.Complete, null, null, new OfferPdfSettings { CompanyName = "Electro Sur SpA", OfferNumber = "OF-123", RecipientCompany = Client },
            new ExportCorporateThemeSettings(), new ExportReportTemplateSettings());

    public static string NewPath(string extension)
        => Path.Combine(Directory.CreateTempSubdirectory("mileto-export-").FullName, "export" + extension);

    /// <summary>The words of every page, one space apart.</summary>
    public static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    /// <summary>Every non-empty cell's shown text, one a line.</summary>
    public static string ExcelText(string path)
    {
        using var book = new XLWorkbook(path);
        return string.Join("\n", book.Worksheets.SelectMany(s => s.CellsUsed()).Select(c => c.GetFormattedString()));
    }

    /// <summary>The document body's text, paragraph by paragraph.</summary>
    public static string WordText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements().Select(e => e.InnerText));
    }
}
