namespace v2rayN.Desktop.Views;

/// <summary>
/// GALVIMEX statusbar popover: brand header, power row, country row with its
/// dropdown, live stats, plan footer and footer actions. Brushes come from the
/// Term* resources (DynamicResource, so it follows the app's dark/light toggle).
/// </summary>
public partial class GalvimexPopover : Window
{
    public GalvimexPopover()
    {
        // Named controls such as countryList and btnRenew stay null until this call.
        InitializeComponent();
    }
}
