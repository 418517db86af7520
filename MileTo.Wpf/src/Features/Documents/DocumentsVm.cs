/*
 * Wraps an AntecedenteTecnicoRow so a WPF view can bind to it and edit it. Each setter writes
 * straight into the row and raises a change notification for that property and for every computed
 * property that reads it. It then invokes the optional markDirty callback so the owner can track
 * unsaved edits. The computed values (display name, state label and flags, format badge,
 * file-existence flags) are worked out from the row on every read, so they stay current only
 * because setters raise their names. RefreshEstado raises the state, format and file group
 * together. PlanoEspecialidadFilterItem is a separate bindable item holding a discipline's count,
 * selection state and select command.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Documents
{
    /// <summary>
    /// Keeps no copy of the data: every property reads and writes the same row instance that Model
    /// returns. Changes made to that row from outside raise no notifications here.
    /// </summary>
    public sealed class AntecedenteRowVm : ViewModelBase
    {
        private readonly AntecedenteTecnicoRow row;

        public AntecedenteRowVm(AntecedenteTecnicoRow row, Action? markDirty = null)
        {
            this.row = row;
            this.markDirty = markDirty;
        }

        /// <summary>
        /// When null, edits still reach the row but nobody is told. Each setter invokes it last,
        /// after all notifications are raised.
        /// </summary>
        private readonly Action? markDirty;

        public AntecedenteTecnicoRow Model => row;

        public string Tipo
        {
            get => row.Tipo;
            set
            {
                row.Tipo = value;
                OnPropertyChanged();
                // The four type flags are computed from Tipo, so they are raised here so bound
                // type markers update; the format badge and flags fall back to the type, so
                // RefreshEstado raises them too.
                OnPropertyChanged(nameof(IsTipoPlano));
                OnPropertyChanged(nameof(IsTipoEspec));
                OnPropertyChanged(nameof(IsTipoAddenda));
                OnPropertyChanged(nameof(IsTipoConsulta));
                RefreshEstado();
                markDirty?.Invoke();
            }
        }

        /// <summary>
        /// DisplayName is raised as well because it is built from Codigo.
        /// </summary>
        public string Codigo
        {
            get => row.Codigo;
            set
            {
                row.Codigo = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
                markDirty?.Invoke();
            }
        }

        public string Revision
        {
            get => row.Revision;
            set
            {
                row.Revision = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        public string Descripcion
        {
            get => row.Descripcion;
            set
            {
                row.Descripcion = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayName));
                markDirty?.Invoke();
            }
        }

        public string Disciplina
        {
            get => row.Disciplina;
            set
            {
                row.Disciplina = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        /// <summary>
        /// Both parts are trimmed, and null counts as empty. Example: Codigo "PL-01" with
        /// Descripcion "Planta PL-01" gives "Planta PL-01", since the description already contains
        /// the code. "PL-01" with "Planta general" gives "PL-01 - Planta general". With both empty
        /// and RutaArchivo "C:\docs\A-100.pdf", it gives "A-100". With nothing at all, it gives
        /// "Sin identificar".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var cod = (row.Codigo ?? "").Trim();
                var desc = (row.Descripcion ?? "").Trim();

                if (!string.IsNullOrWhiteSpace(cod) && !string.IsNullOrWhiteSpace(desc))
                {
                    if (desc.Contains(cod, StringComparison.OrdinalIgnoreCase)) return desc;
                    if (cod.Contains(desc, StringComparison.OrdinalIgnoreCase)) return cod;
                    return cod + " - " + desc;
                }

                if (!string.IsNullOrWhiteSpace(cod)) return cod;
                if (!string.IsNullOrWhiteSpace(desc)) return desc;
                
                if (!string.IsNullOrWhiteSpace(row.RutaArchivo))
                {
                    var fileName = Path.GetFileNameWithoutExtension(row.RutaArchivo);
                    if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
                }

                return "Sin identificar";
            }
        }

        public DateTime? FechaDocumento
        {
            // DateTime.MinValue in the row means no date, so it reads as null.
            get => row.FechaDocumento == DateTime.MinValue ? null : row.FechaDocumento;
            set
            {
                // A null value is stored as DateTime.MinValue, the unset marker, so after clearing,
                // the getter returns null.
                row.FechaDocumento = value ?? DateTime.MinValue;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FechaDocumentoText));
                markDirty?.Invoke();
            }
        }

        public string FechaDocumentoText
        {
            // Shown as day/month/year. The setter also accepts single-digit parts, so "5/3/2024"
            // is stored as 5 March 2024.
            get => FechaDocumento?.ToString("dd/MM/yyyy") ?? "";
            set
            {
                // Parsed first in the shown day/month/year form, then with the current culture.
                // Text that is not empty and fails to parse leaves the date unchanged.
                if (DateTime.TryParseExact(value, "d/M/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out var d)
                    || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
                    FechaDocumento = d;
                else if (string.IsNullOrWhiteSpace(value))
                    FechaDocumento = null;
                // Raised even when parsing fails, so the binding reads the stored text again and
                // shows the last valid date instead of the rejected input.
                OnPropertyChanged(nameof(FechaDocumentoText));
            }
        }

        /// <summary>
        /// RefreshEstado follows because the state label and the three state flags depend on this
        /// value.
        /// </summary>
        public bool EsVigente
        {
            get => row.EsVigente;
            set
            {
                row.EsVigente = value;
                OnPropertyChanged();
                RefreshEstado();
                markDirty?.Invoke();
            }
        }

        public bool EsPendienteMandante
        {
            get => row.EsPendienteMandante;
            set
            {
                row.EsPendienteMandante = value;
                OnPropertyChanged();
                RefreshEstado();
                markDirty?.Invoke();
            }
        }

        /// <summary>
        /// No computed property reads this flag, so only its own name is raised.
        /// </summary>
        public bool EsExclusion
        {
            get => row.EsExclusion;
            set
            {
                row.EsExclusion = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        public bool EsSupuesto
        {
            get => row.EsSupuesto;
            set
            {
                row.EsSupuesto = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        public bool IncluidoEnAlcance
        {
            get => row.IncluidoEnAlcance;
            set
            {
                row.IncluidoEnAlcance = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        public string ResponsableRevision
        {
            get => row.ResponsableRevision;
            set
            {
                row.ResponsableRevision = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        public string Notas
        {
            get => row.Notas;
            set
            {
                row.Notas = value;
                OnPropertyChanged();
                markDirty?.Invoke();
            }
        }

        /// <summary>
        /// The file name, display name and HasFile all read the path. RefreshEstado covers the
        /// format badge and the existence flags, which also depend on the extension and on the
        /// file.
        /// </summary>
        public string RutaArchivo
        {
            get => row.RutaArchivo;
            set
            {
                row.RutaArchivo = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RutaArchivoNombre));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(HasFile));
                RefreshEstado();
                markDirty?.Invoke();
            }
        }

        public string RutaArchivoNombre
        {
            get => string.IsNullOrWhiteSpace(row.RutaArchivo) ? "" : Path.GetFileName(row.RutaArchivo);
            // The setter is empty, so anything written here is discarded. The value always comes
            // from RutaArchivo.
            set { }
        }

        public bool HasFile => !string.IsNullOrWhiteSpace(RutaArchivoNombre);

        /// <summary>
        /// Pending takes precedence: a row that is both pending and current shows "Pendiente
        /// mandante". The three IsEstado flags follow the same order, so exactly one of them is
        /// true.
        /// </summary>
        public string EstadoLabel
        {
            get
            {
                if (EsPendienteMandante) return "Pendiente mandante";
                if (EsVigente) return "Vigente";
                return "Histórico";
            }
            set { }
        }

        public bool IsEstadoVigente => EsVigente && !EsPendienteMandante;
        public bool IsEstadoPendiente => EsPendienteMandante;
        public bool IsEstadoHistorico => !EsVigente && !EsPendienteMandante;

        public bool IsTipoPlano => string.Equals(Tipo, "Plano", StringComparison.OrdinalIgnoreCase);
        public bool IsTipoEspec => string.Equals(Tipo, "Especificación", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Rows of type "Aclaración" count as addenda too, so they share the "ADD" fallback badge.
        /// </summary>
        public bool IsTipoAddenda => string.Equals(Tipo, "Addenda", StringComparison.OrdinalIgnoreCase) || string.Equals(Tipo, "Aclaración", StringComparison.OrdinalIgnoreCase);
        public bool IsTipoConsulta => string.Equals(Tipo, "Consulta", StringComparison.OrdinalIgnoreCase);

        public string FormatBadge
        {
            get
            {
                // First, try to get the extension from the file being linked
                if (!string.IsNullOrWhiteSpace(row.RutaArchivo))
                {
                    var ext = Path.GetExtension(row.RutaArchivo).TrimStart('.').ToUpperInvariant();
                    if (!string.IsNullOrWhiteSpace(ext))
                    {
                        // The badge is cut to four characters: "informe.backup" gives "BACK",
                        // while "hoja.xlsx" keeps "XLSX". A path with no extension falls through
                        // to the type-based badge.
                        return ext.Length > 4 ? ext.Substring(0, 4) : ext;
                    }
                }

                // Fallback to type-based badge
                if (IsTipoPlano) return "DWG";
                if (IsTipoEspec) return "PDF";
                if (IsTipoAddenda) return "ADD";
                if (IsTipoConsulta) return "RFI";
                return "DOC";
            }
            set { }
        }

        public bool IsFormatPdf => string.Equals(FormatBadge, "PDF", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Both DWG and DXF files count as drawings. Because the badge is at most four characters,
        /// comparisons against four-letter values like "XLSX" still match.
        /// </summary>
        public bool IsFormatDwg => string.Equals(FormatBadge, "DWG", StringComparison.OrdinalIgnoreCase) || string.Equals(FormatBadge, "DXF", StringComparison.OrdinalIgnoreCase);
        public bool IsFormatXlsx => string.Equals(FormatBadge, "XLSX", StringComparison.OrdinalIgnoreCase) || string.Equals(FormatBadge, "XLS", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks the file system on every read, so the value changes only when a notification
        /// makes bindings read it again.
        /// </summary>
        public bool FileExistsOnDisk => !string.IsNullOrWhiteSpace(row.RutaArchivo) && File.Exists(row.RutaArchivo);
        /// <summary>
        /// True only when a path is set but no file is found there. An empty path counts as neither
        /// existing nor broken.
        /// </summary>
        public bool IsBrokenLink => !string.IsNullOrWhiteSpace(row.RutaArchivo) && !FileExistsOnDisk;

        /// <summary>
        /// Public so callers can re-check file existence without editing the row. It does not raise
        /// HasFile, RutaArchivoNombre or DisplayName.
        /// </summary>
        public void RefreshEstado()
        {
            OnPropertyChanged(nameof(EstadoLabel));
            OnPropertyChanged(nameof(IsEstadoVigente));
            OnPropertyChanged(nameof(IsEstadoPendiente));
            OnPropertyChanged(nameof(IsEstadoHistorico));
            OnPropertyChanged(nameof(FormatBadge));
            OnPropertyChanged(nameof(IsFormatPdf));
            OnPropertyChanged(nameof(IsFormatDwg));
            OnPropertyChanged(nameof(IsFormatXlsx));
            OnPropertyChanged(nameof(FileExistsOnDisk));
            OnPropertyChanged(nameof(IsBrokenLink));
        }
    }

    /// <summary>
    /// Count and IsSelected raise notifications through SetProperty. The other members are
    /// init-only, so they are fixed when the item is created.
    /// </summary>
    public sealed class PlanoEspecialidadFilterItem : ViewModelBase
    {
        private int count;
        public int Count
        {
            get => count;
            set => SetProperty(ref count, value);
        }

        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        public string Disciplina { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Icon { get; init; } = "📐";
        /// <summary>
        /// Defaults to null, so whoever builds the item must supply the command for the select
        /// action to work.
        /// </summary>
        public ICommand SelectCommand { get; init; } = null!;
    }
}
