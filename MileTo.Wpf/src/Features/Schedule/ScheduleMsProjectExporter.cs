using System.Globalization;
using System.Xml.Linq;

namespace MileTo.Wpf.Features.Schedule;

/// <summary>
/// Exporta el cronograma al formato XML de Microsoft Project (MSPDI): una tarea por fila, con su
/// nivel de esquema, inicio y fin por semanas desde la fecha de inicio (semanas de 5 días de
/// 8 horas) y las predecesoras enlazadas por código de ítem o número de fila (fin a comienzo).
/// </summary>
public static class ScheduleMsProjectExporter
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/project";

    public static void Export(ProjectInfoRow project, IReadOnlyList<ScheduleChapterRow> rows, int totalSemanas, DateTime fechaInicio, string path)
    {
        var start = fechaInicio.Date.AddHours(8);
        // UID por código de ítem y por número de fila (1, 2, …), como resuelve la pantalla las
        // predecesoras; ante claves repetidas gana la primera.
        var uidByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Count; i++)
        {
            var code = NormalizeCode(rows[i].ItemCode);
            if (code.Length > 0 && !uidByCode.ContainsKey(code))
                uidByCode[code] = i + 1;
            uidByCode.TryAdd((i + 1).ToString(), i + 1);
        }

        var tasks = new XElement(Ns + "Tasks");
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var weeks = Math.Max(1, r.DuracionSemanas);
            var taskStart = start.AddDays((Math.Max(1, r.SemanaInicio) - 1) * 7);
            var taskFinish = taskStart.Date.AddDays(weeks * 7 - 3).AddHours(17);
            var task = new XElement(Ns + "Task",
                new XElement(Ns + "UID", i + 1),
                new XElement(Ns + "ID", i + 1),
                new XElement(Ns + "Name", string.IsNullOrWhiteSpace(r.ItemCode) ? r.Descripcion : $"{r.ItemCode} {r.Descripcion}"),
                new XElement(Ns + "WBS", r.ItemCode),
                new XElement(Ns + "OutlineLevel", Math.Max(1, r.NivelJerarquico)),
                new XElement(Ns + "Start", Iso(taskStart)),
                new XElement(Ns + "Finish", Iso(taskFinish)),
                new XElement(Ns + "Duration", $"PT{weeks * 40}H0M0S"),
                new XElement(Ns + "DurationFormat", 11),
                new XElement(Ns + "Summary", r.EsTitulo ? 1 : 0),
                new XElement(Ns + "Notes", r.Observaciones));

            // Una predecesora por cada código separado por "," o ";"; como en la pantalla, se
            // omite la propia fila y el título padre de una partida.
            var predUids = new HashSet<int>();
            foreach (var p in (r.Predecesora ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var predCode = NormalizeCode(p);
                if (!uidByCode.TryGetValue(predCode, out var predUid) || predUid == i + 1) continue;
                if (!r.EsTitulo && rows[predUid - 1].EsTitulo && string.Equals(NormalizeCode(r.ParentItemCode), predCode, StringComparison.OrdinalIgnoreCase)) continue;
                if (predUids.Add(predUid))
                {
                    task.Add(new XElement(Ns + "PredecessorLink",
                        new XElement(Ns + "PredecessorUID", predUid),
                        new XElement(Ns + "Type", 1)));
                }
            }

            tasks.Add(task);
        }

        var finish = start.Date.AddDays(Math.Max(1, totalSemanas) * 7 - 3).AddHours(17);
        var doc = new XDocument(
            new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(Ns + "Project",
                new XElement(Ns + "Name", project.Nombre),
                new XElement(Ns + "Title", project.Nombre),
                new XElement(Ns + "Company", project.Cliente),
                new XElement(Ns + "StartDate", Iso(start)),
                new XElement(Ns + "FinishDate", Iso(finish)),
                new XElement(Ns + "MinutesPerDay", 480),
                new XElement(Ns + "MinutesPerWeek", 2400),
                new XElement(Ns + "DaysPerMonth", 20),
                tasks));
        doc.Save(path);
    }

    private static string Iso(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    private static string NormalizeCode(string? code) => (code ?? "").Trim().Replace(',', '.');
}
