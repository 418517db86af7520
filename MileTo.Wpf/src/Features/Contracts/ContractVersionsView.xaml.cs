/*
 * Passes the contract id from navigation to the versions view model, which reloads that contract's
 * history; other data contexts ignore it.
 */
using MileTo.Wpf.Features.Contracts;

namespace MileTo.Wpf.Features.Contracts;
public partial class ContractVersionsView : System.Windows.Controls.UserControl {
    public ContractVersionsView() { InitializeComponent(); }

    public void ApplyNavContext(ContractVersionsNavContext ctx) {
        if (DataContext is ContractVersionsViewModel vm) vm.LoadForContract(ctx.ContractId);
    }
}
