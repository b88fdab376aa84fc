using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using ReactiveUI;
using v2rayN.ViewModels;

namespace v2rayN.Views;

/// <summary>
/// Content of the policy-group create/edit dialog. Closes its DialogHost
/// with the saved group's indexId.
/// </summary>
public partial class PolicyGroupEditView : UserControl
{
    /// <summary>
    /// DialogHost.Close targets the host registered under this identifier, so the XAML host must
    /// use the same string.
    /// </summary>
    public const string DialogIdentifier = "ModernDialog";

    private readonly PolicyGroupEditViewModel _vm;
    private bool _saving;

    public PolicyGroupEditView(PolicyGroupEditViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // pill group 1: only one group type can be picked at a time
        vm.WhenAnyValue(x => x.GroupType)
            .Subscribe(t => MarkSelected(gridTypes.Children, t.ToString()));

        // pill group 2: only one node filter can be picked at a time
        vm.WhenAnyValue(x => x.NodeFilter)
            .Subscribe(f => MarkSelected(panelFilters.Children, f.ToString()));

        btnSave.Click += BtnSave_Click;
        Loaded += (_, _) => txtName.Focus();
    }

    /// <summary>
    /// Tags the button whose CommandParameter equals the value as
    /// "Selected" and clears the tag on all others.
    /// </summary>
    private static void MarkSelected(UIElementCollection buttons, string value)
    {
        foreach (var c in buttons.OfType<Button>())
        {
            // Ordinal match against the enum's ToString(), so each button's CommandParameter must
            // be the exact enum member name, case included; anything else leaves every pill
            // untagged.
            c.Tag = string.Equals(c.CommandParameter as string, value, StringComparison.Ordinal)
                ? "Selected"
                : null;
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so a second click while SaveAsync is awaited would start a
        // second save; this flag drops such clicks.
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            var indexId = await _vm.SaveAsync();
            // A null indexId means nothing was saved, so the dialog stays open for the user to
            // correct input.
            if (indexId != null)
            {
                DialogHost.Close(DialogIdentifier, indexId);
            }
        }
        finally
        {
            // Reset in finally so that a throwing SaveAsync does not leave the Save button dead
            // for the rest of the dialog's life.
            _saving = false;
        }
    }
}
