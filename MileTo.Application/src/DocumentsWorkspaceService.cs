/*
 * Keeps a lazily built, editable list of clones of the project's AntecedentesTecnicos rows. Add,
 * remove, duplicate and MarkVigente change only that list. SaveChanges copies it back into
 * session.ProjectInfo, marks ProjectInfo dirty and drops the list, while DiscardChanges only drops
 * it. SetFechaCorte, SyncPlanosToOffer and AppendExclusionsToOffer write into the project at once.
 * Every method that changes data calls session.EnsureWritable first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MileTo
{
    /// <summary>Estado y operaciones de la pantalla Antecedentes Técnicos.</summary>
    public sealed class DocumentsWorkspaceService : IDocumentsWorkspaceService
    {
        private readonly BudgetProjectSession session;
        /// <summary>
        /// Null means there are no pending edits; the next read of WorkingRows rebuilds it from the
        /// saved project rows.
        /// </summary>
        private List<AntecedenteTecnicoRow> workingCopy;
        private readonly AntecedentesTecnicosService antecedentes = new AntecedentesTecnicosService();

        public DocumentsWorkspaceService(BudgetProjectSession session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
        }

        private ProjectInfoRow Project
        {
            get { return session.ProjectInfo; }
        }

        private List<AntecedenteTecnicoRow> WorkingRows
        {
            get
            {
                if (workingCopy == null)
                {
                    // Cloning keeps edits to rows handed to callers away from the saved rows until
                    // SaveChanges; a null saved list gives an empty working list.
                    workingCopy = (Project.AntecedentesTecnicos ?? new List<AntecedenteTecnicoRow>()).Select(CloneRow).ToList();
                }

                return workingCopy;
            }
        }

        public AntecedentesTecnicosSummary Summarize()
        {
            // Reads the saved Project rather than the working list, so unsaved edits do not show
            // here, unlike CountConsultasAbiertas.
            return antecedentes.Summarize(Project);
        }

        public int CountConsultasAbiertas()
        {
            return antecedentes.CountConsultasAbiertas(WorkingRows);
        }

        public IReadOnlyList<AntecedenteTecnicoRow> GetRows()
        {
            // The wrapper is live over the working list, so later adds and removes show through
            // it.
            return WorkingRows.AsReadOnly();
        }

        public IReadOnlyList<AntecedenteTecnicoRow> Filter(string search, string tipoFilter)
        {
            IEnumerable<AntecedenteTecnicoRow> query = WorkingRows;

            if (!string.IsNullOrWhiteSpace(tipoFilter) && !tipoFilter.Equals("Todos", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(x => string.Equals(x.Tipo, tipoFilter, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                string term = search.Trim();
                // The trimmed term matches, ignoring case, inside Codigo, Descripcion, Revision or
                // Notas, with null fields treated as empty.
                query = query.Where(x =>
                    (x.Codigo ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
                    || (x.Descripcion ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
                    || (x.Revision ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
                    || (x.Notas ?? "").Contains(term, StringComparison.OrdinalIgnoreCase));
            }

            // Newest FechaDocumento first, with ties ordered by Codigo; the list is a snapshot,
            // but its rows are the working objects themselves.
            return query
                .OrderByDescending(x => x.FechaDocumento)
                .ThenBy(x => x.Codigo)
                .ToList();
        }

        public AntecedenteTecnicoRow AddNew(string tipo)
        {
            session.EnsureWritable("agregar antecedentes técnicos");

            // A blank tipo falls back to "Plano"; no Id is assigned here.
            AntecedenteTecnicoRow row = new AntecedenteTecnicoRow
            {
                Tipo = string.IsNullOrWhiteSpace(tipo) ? "Plano" : tipo.Trim(),
                FechaDocumento = DateTime.Today,
                EsVigente = true
            };

            WorkingRows.Add(row);
            return row;
        }

        public void Remove(AntecedenteTecnicoRow row)
        {
            session.EnsureWritable("eliminar antecedentes técnicos");
            // If the row is not in the working list, nothing changes.
            WorkingRows.Remove(row);
        }

        public AntecedenteTecnicoRow Duplicate(AntecedenteTecnicoRow row)
        {
            session.EnsureWritable("duplicar antecedentes técnicos");

            AntecedenteTecnicoRow copy = CloneRow(row);
            // A fresh Id and RegistradoEn keep the copy distinct from its source; EsVigente and
            // every other field are copied as they are.
            copy.Id = Guid.NewGuid().ToString("N");
            copy.RegistradoEn = AppClock.Now;
            WorkingRows.Add(copy);
            return copy;
        }

        public void MarkVigente(AntecedenteTecnicoRow row)
        {
            session.EnsureWritable("marcar antecedentes técnicos");

            row.EsVigente = true;
            // The flag is set first, then the working list and the chosen row go to
            // EnsureSingleVigenteRevision.
            antecedentes.EnsureSingleVigenteRevision(WorkingRows, row);
        }

        public void SetFechaCorte(DateTime? fecha)
        {
            session.EnsureWritable("cambiar la fecha de corte de antecedentes");
            // Writes straight to the project, bypassing the working list and SaveChanges.
            Project.FechaCorteAntecedentes = fecha;
        }

        public DateTime? GetFechaCorte()
        {
            return Project.FechaCorteAntecedentes;
        }

        public void SaveChanges()
        {
            session.EnsureWritable("guardar antecedentes técnicos");

            // Cloning again stops the saved list from sharing objects with rows the screen may
            // still hold.
            Project.AntecedentesTecnicos = WorkingRows.Select(CloneRow).ToList();
            session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            // Clearing the list makes the next read re-clone from what was just saved.
            workingCopy = null;
        }

        public void DiscardChanges()
        {
            workingCopy = null;
        }

        public int SyncPlanosToOffer()
        {
            session.EnsureWritable("sincronizar planos a la oferta");

            Project.OfertaPdf ??= new OfferPdfSettings();
            // Built from the working list, so unsaved edits affect which planos are offered.
            IReadOnlyList<OfferPlanReferenceRow> planos = antecedentes.GetPlanosVigentesParaOferta(WorkingRows);
            int added = 0;

            foreach (OfferPlanReferenceRow plano in planos)
            {
                // A plano is skipped only when both code and revision match, ignoring case and
                // surrounding spaces; "A-01"/"B" blocks " a-01 "/"b" but not "A-01"/"C". Planos
                // added earlier in this loop count too, so repeats within one batch are added
                // once.
                bool exists = Project.OfertaPdf.Planos.Any(x =>
                    SameCode(x.Codigo, plano.Codigo) && SameRevision(x.Revision, plano.Revision));

                if (exists)
                {
                    continue;
                }

                Project.OfertaPdf.Planos.Add(plano);
                added++;
            }

            return added;
        }

        public int AppendExclusionsToOffer(bool replace)
        {
            session.EnsureWritable("actualizar exclusiones de la oferta");

            Project.OfertaPdf ??= new OfferPdfSettings();
            string draft = antecedentes.BuildExclusionsDraft(WorkingRows);
            // An empty draft returns 0 and leaves the text untouched, even when replace is true.
            if (string.IsNullOrWhiteSpace(draft))
            {
                return 0;
            }

            if (replace || string.IsNullOrWhiteSpace(Project.OfertaPdf.ExclusionsText))
            {
                Project.OfertaPdf.ExclusionsText = draft;
                // The count is the number of '\n'-separated pieces: "a\nb\nc" gives 3.
                return draft.Split('\n').Length;
            }

            // The existing text is trimmed, then a newline and the draft follow it.
            StringBuilder sb = new StringBuilder(Project.OfertaPdf.ExclusionsText.Trim());
            sb.AppendLine();
            sb.Append(draft);
            Project.OfertaPdf.ExclusionsText = sb.ToString();
            return draft.Split('\n').Length;
        }

        private static bool SameCode(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameRevision(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each property one by one; any property left out here is lost both when loading
        /// and when saving.
        /// </summary>
        private static AntecedenteTecnicoRow CloneRow(AntecedenteTecnicoRow source)
        {
            return new AntecedenteTecnicoRow
            {
                Id = source.Id,
                Tipo = source.Tipo,
                Codigo = source.Codigo,
                Revision = source.Revision,
                Descripcion = source.Descripcion,
                Disciplina = source.Disciplina,
                FechaDocumento = source.FechaDocumento,
                EsVigente = source.EsVigente,
                IncluidoEnAlcance = source.IncluidoEnAlcance,
                EsExclusion = source.EsExclusion,
                EsSupuesto = source.EsSupuesto,
                EsPendienteMandante = source.EsPendienteMandante,
                ResponsableRevision = source.ResponsableRevision,
                Notas = source.Notas,
                RutaArchivo = source.RutaArchivo,
                RegistradoEn = source.RegistradoEn
            };
        }
    }
}
