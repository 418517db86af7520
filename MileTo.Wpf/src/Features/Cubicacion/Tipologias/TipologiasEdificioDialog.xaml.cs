/*
 * Shows the building-typology editor as a modal window whose view model is the DataContext; that
 * view model is built from the initial data and the CLP value of one UF. Cancel closes with
 * DialogResult false. Both save buttons copy the view model into ResultData, set DialogResult true
 * and differ only in the ApplyToCubicacion flag.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Cubicacion.Tipologias
{
    /// <summary>
    /// Ventana modal para editar tipologías de edificio.
    /// </summary>
    public partial class TipologiasEdificioDialog : Window
    {
        private readonly TipologiasEdificioViewModel viewModel;
        public bool ApplyToCubicacion { get; private set; }
        /// <summary>
        /// Stays the default data unless one of the save buttons runs.
        /// </summary>
        public TipologiasEdificioData ResultData { get; private set; } = TipologiasEdificioData.Default();

        public TipologiasEdificioDialog(TipologiasEdificioData? initialData, decimal valorUfClp = 38500m)
        {
            InitializeComponent();
            viewModel = new TipologiasEdificioViewModel(initialData, valorUfClp);
            DataContext = viewModel;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void OnSaveOnlyClick(object sender, RoutedEventArgs e)
        {
            ApplyToCubicacion = false;
            ResultData = viewModel.ToDomain();
            this.DialogResult = true;
            Close();
        }

        private void OnSaveAndApplyClick(object sender, RoutedEventArgs e)
        {
            ApplyToCubicacion = true;
            ResultData = viewModel.ToDomain();
            this.DialogResult = true;
            Close();
        }
    }
}
