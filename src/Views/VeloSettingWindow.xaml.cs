/*
 * Window for DNS and proxy-core preferences. It creates its VeloSettingViewModel with a callback
 * that ends the dialog, and two-way binds each editable control to that view model, along with the
 * save, reset and quick-split buttons. The bindings exist only while the window is active.
 */
using ReactiveUI.Primitives;
using System.Threading.Tasks;
using System.Windows;
using ReactiveUI;
using v2rayN.Base;
using v2rayN.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.ViewModels;

namespace v2rayN.Views
{
    /// <summary>
    /// DNS settings editor: proxy-mode preference, tunnel DNS upstreams,
    /// bootstrap, bind interface and the split-DNS domestic/foreign lists.
    /// </summary>
    public partial class VeloSettingWindow : WindowBase<VeloSettingViewModel>
    {
        public VeloSettingWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            // The callback answers every action with true. Only CloseWindow has an effect: it sets
            // DialogResult, which closes a window opened as a dialog.
            ViewModel = new VeloSettingViewModel((action, _) =>
            {
                if (action == EViewAction.CloseWindow)
                {
                    DialogResult = true;
                }
                return Task.FromResult(true);
            });
            // The choices are assigned before activation, so the SelectedItem binding has items to
            // match.
            cmbBindInterface.ItemsSource = ViewModel.BindInterfaceChoices;

            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.PreferVelo, v => v.togPreferVelo.IsChecked).DisposeWith(disposables);
                // System DNS servers are display-only; user edits never flow back to the view
                // model.
                this.OneWayBind(ViewModel, vm => vm.SystemDnsServers, v => v.txtSystemDnsServers.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.Servers, v => v.txtServers.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.BootstrapDNS, v => v.txtBootstrap.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.IncludeSystemDNS, v => v.chkSystemDNS.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SelectedBindInterface, v => v.cmbBindInterface.SelectedItem).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.SaveCmd, v => v.btnSave).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ResetDnsCmd, v => v.btnResetDns).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SplitDnsEnabled, v => v.togSplitDns.IsChecked).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DomesticServers, v => v.txtDomesticDns.Text).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ForeignServers, v => v.txtForeignDns.Text).DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.QuickSplitDnsCmd, v => v.btnQuickSplit).DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.CustomDnsRules, v => v.txtCustomDnsRules.Text).DisposeWith(disposables);
                // Auto rules list — read-only
                this.OneWayBind(ViewModel, vm => vm.AutoDnsRules, v => v.txtAutoDnsRules.Text).DisposeWith(disposables);
            });

            // The border follows the theme in effect when the window is built.
            WindowsUtils.SetDarkBorder(this, AppManager.Instance.Config.UiItem.CurrentTheme);
        }
    }
}
