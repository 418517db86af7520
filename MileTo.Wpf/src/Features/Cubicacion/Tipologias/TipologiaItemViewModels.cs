using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion.Tipologias
{
    /// <summary>
    /// TipologiaRecursoItemVm - ViewModel para un recurso en una tipología.
    /// </summary>
    public sealed class TipologiaRecursoItemVm : ViewModelBase
    {
        private string codigo = "";
        private string descripcion = "";
        private string unidad = "un";
        private string categoria = "Artefactos";
        private decimal cantidadPorDepto = 1;
        private decimal matClp;
        private decimal moClp;
        private string partidaCodigo = "";

        public string Id { get; }
        public string Codigo { get => codigo; set => SetProperty(ref codigo, value); }
        public string Descripcion { get => descripcion; set => SetProperty(ref descripcion, value); }
        public string Unidad { get => unidad; set => SetProperty(ref unidad, value); }
        public string Categoria { get => categoria; set => SetProperty(ref categoria, value); }
        /// <summary>
        /// CantidadPorDepto feeds all three totals, so each is raised; MatClp and MoClp below raise
        /// only their own total and TotalClp.
        /// </summary>
        public decimal CantidadPorDepto { get => cantidadPorDepto; set { if (SetProperty(ref cantidadPorDepto, value)) { OnPropertyChanged(nameof(TotalMatClp)); OnPropertyChanged(nameof(TotalMoClp)); OnPropertyChanged(nameof(TotalClp)); } } }
        public decimal MatClp { get => matClp; set { if (SetProperty(ref matClp, value)) { OnPropertyChanged(nameof(TotalMatClp)); OnPropertyChanged(nameof(TotalClp)); } } }
        public decimal MoClp { get => moClp; set { if (SetProperty(ref moClp, value)) { OnPropertyChanged(nameof(TotalMoClp)); OnPropertyChanged(nameof(TotalClp)); } } }
        public string PartidaCodigo { get => partidaCodigo; set => SetProperty(ref partidaCodigo, value); }

        /// <summary>
        /// CantidadPorDepto 2, MatClp 1500 and MoClp 500 give TotalMatClp 3000, TotalMoClp 1000 and
        /// TotalClp 4000.
        /// </summary>
        public decimal TotalMatClp => CantidadPorDepto * MatClp;
        public decimal TotalMoClp => CantidadPorDepto * MoClp;
        public decimal TotalClp => TotalMatClp + TotalMoClp;

        public TipologiaRecursoItemVm(TipologiaRecursoItem item)
        {
            Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id;
            codigo = item.Codigo;
            descripcion = item.Descripcion;
            unidad = item.Unidad;
            categoria = item.Categoria;
            cantidadPorDepto = item.CantidadPorDepto;
            matClp = item.MatClp;
            moClp = item.MoClp;
            partidaCodigo = item.PartidaCodigo;
        }

        public TipologiaRecursoItem ToDomain()
        {
            return new TipologiaRecursoItem
            {
                Id = Id,
                Codigo = Codigo,
                Descripcion = Descripcion,
                Unidad = Unidad,
                Categoria = Categoria,
                CantidadPorDepto = CantidadPorDepto,
                MatClp = MatClp,
                MoClp = MoClp,
                PartidaCodigo = PartidaCodigo
            };
        }
    }

    /// <summary>
    /// TipologiaVm - ViewModel para una tipología de edificio.
    /// </summary>
    public sealed class TipologiaVm : ViewModelBase
    {
        private string codigo = "";
        private string nombre = "";
        private string descripcion = "";
        private decimal superficieM2;

        public ObservableCollection<TipologiaRecursoItemVm> Items { get; } = new();

        public string Id { get; }
        public string Codigo { get => codigo; set => SetProperty(ref codigo, value); }
        public string Nombre { get => nombre; set => SetProperty(ref nombre, value); }
        public string Descripcion { get => descripcion; set => SetProperty(ref descripcion, value); }
        public decimal SuperficieM2 { get => superficieM2; set => SetProperty(ref superficieM2, value); }

        public int TotalItems => Items.Count;
        /// <summary>
        /// Recomputed on each read from the items' TotalClp: items of 4000 and 1000 give 5000.
        /// </summary>
        public decimal CostoDirectoUnitarioClp => Items.Sum(i => i.TotalClp);

        /// <summary>
        /// Neither Items changes nor item edits raise TotalItems or CostoDirectoUnitarioClp in this
        /// class, so callers invoke this after such edits.
        /// </summary>
        public void NotifyTotalsChanged()
        {
            OnPropertyChanged(nameof(TotalItems));
            OnPropertyChanged(nameof(CostoDirectoUnitarioClp));
        }

        public TipologiaVm(TipologiaDefinicion def)
        {
            Id = string.IsNullOrWhiteSpace(def.Id) ? Guid.NewGuid().ToString("N") : def.Id;
            codigo = def.Codigo;
            nombre = def.Nombre;
            descripcion = def.Descripcion;
            superficieM2 = def.SuperficieM2;

            // Null Items loads as an empty list.
            foreach (var item in def.Items ?? new List<TipologiaRecursoItem>())
                Items.Add(new TipologiaRecursoItemVm(item));
        }

        public TipologiaDefinicion ToDomain()
        {
            // Items are converted in their current order.
            return new TipologiaDefinicion
            {
                Id = Id,
                Codigo = Codigo,
                Nombre = Nombre,
                Descripcion = Descripcion,
                SuperficieM2 = SuperficieM2,
                Items = Items.Select(i => i.ToDomain()).ToList()
            };
        }
    }

    /// <summary>
    /// DistribucionPisoVm - ViewModel para asignación tipología→piso.
    /// </summary>
    public sealed class DistribucionPisoVm : ViewModelBase
    {
        private string zonaNombre = "";
        private int cantidadDeptos;

        public string Id { get; }
        /// <summary>
        /// ZonaId and TipologiaId raise no change notification.
        /// </summary>
        public string ZonaId { get; set; }
        public string ZonaNombre { get => zonaNombre; set => SetProperty(ref zonaNombre, value); }
        public string TipologiaId { get; set; }
        public string TipologiaNombre { get; set; } = "";
        /// <summary>
        /// Negative counts set here become 0; the constructor writes the field directly and skips
        /// this clamp.
        /// </summary>
        public int CantidadDeptos { get => cantidadDeptos; set => SetProperty(ref cantidadDeptos, Math.Max(0, value)); }

        public DistribucionPisoVm(TipologiaDistribucionPiso dist, string tipologiaNombre = "")
        {
            Id = string.IsNullOrWhiteSpace(dist.Id) ? Guid.NewGuid().ToString("N") : dist.Id;
            ZonaId = dist.ZonaId;
            zonaNombre = dist.ZonaNombre;
            TipologiaId = dist.TipologiaId;
            cantidadDeptos = dist.CantidadDeptos;
            TipologiaNombre = tipologiaNombre;
        }

        public TipologiaDistribucionPiso ToDomain()
        {
            return new TipologiaDistribucionPiso
            {
                Id = Id,
                ZonaId = ZonaId,
                ZonaNombre = ZonaNombre,
                TipologiaId = TipologiaId,
                CantidadDeptos = CantidadDeptos
            };
        }
    }
}
