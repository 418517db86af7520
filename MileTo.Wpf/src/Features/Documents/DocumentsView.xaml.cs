using System.Windows.Controls;

namespace MileTo.Wpf.Features.Documents;

/// <summary>
/// Antecedentes técnicos del proyecto: lista filtrable, ficha del registro seleccionado y vista previa del archivo.
/// </summary>
public partial class DocumentsView : UserControl
{
    public DocumentsView()
    {
        InitializeComponent();
        // The load waits for Loaded because the DataContext is set after construction.
        Loaded += (_, _) =>
        {
            if (DataContext is DocumentsViewModel vm)
            {
                vm.Load();
            }
        };
    }
}
