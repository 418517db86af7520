/*
 * Hands the editor's navigation context to its view model, either the given contract or a fresh
 * Draft contract with a new id.
 */
using MileTo.Wpf.Features.Contracts;

namespace MileTo.Wpf.Features.Contracts;
public partial class ContractEditorView : System.Windows.Controls.UserControl {
    public ContractEditorView() { InitializeComponent(); }

    public void ApplyNavContext(ContractEditorNavContext ctx) {
        // If the data context is not the editor's view model, the context is ignored.
        if (DataContext is ContractEditorViewModel vm)
            vm.Contract = ctx.Contract is { } c ? c
                : new Contract { Id = ContractId.New(), Status = ContractStatus.Draft };
    }
}
