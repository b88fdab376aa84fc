/*
 * Builds the home view's list templates in code rather than markup. Each template creates a button
 * whose "selected" class follows the item's IsSelected, whose command is looked up by name on the
 * view model of the nearest enclosing ItemsControl, and whose command parameter is the item's Key.
 * Value rows show Title and Value in two columns, nav rows show only Title, and chips show Label
 * inside a wrapping panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    private static Binding ItemsControlViewModelBinding(string commandName)
    {
        // Inside a template the DataContext is the row item, so the binding walks up to the
        // ItemsControl to reach the view model that owns the named command.
        return new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static Button CreateRowButton(string commandName)
    {
        var button = new Button
        {
            Padding = new Thickness(16, 12, 16, 12)
        };
        button.Classes.Add("term-row");
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, ItemsControlViewModelBinding(commandName));
        // Passing Key lets one shared command tell which row was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));
        return button;
    }

    internal static IDataTemplate ValueRowTemplate { get; } = new FuncDataTemplate<object>((item, scope) =>
    {
        var button = CreateRowButton("SelectItemCommand");

        // With "*,Auto", the title takes the leftover width and the value column sizes to its
        // text, so values sit at the row's right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        title.Classes.Add("term-row-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(value, 1);
        // A dynamic resource keeps the value colour tied to TermMuted, so it updates if that
        // resource changes.
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TermMuted"));
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        button.Content = grid;
        return button;
    });

    internal static IDataTemplate NavRowTemplate { get; } = new FuncDataTemplate<object>((item, scope) =>
    {
        var button = CreateRowButton("OpenItemCommand");

        var title = new TextBlock();
        title.Classes.Add("term-row-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        button.Content = title;
        return button;
    });

    /// <summary>
    /// A WrapPanel lets chips flow onto further lines when a line runs out of width.
    /// </summary>
    public static ITemplate<Panel?> ChipsPanelTemplate { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());

    internal static IDataTemplate ChipTemplate { get; } = new FuncDataTemplate<object>((item, scope) =>
    {
        // Right and bottom margins of 8 space the chips apart both across and between wrapped
        // lines.
        var chip = new Button
        {
            Margin = new Thickness(0, 0, 8, 8)
        };
        chip.Classes.Add("term-chip-btn");
        chip.BindClass("selected", new Binding("IsSelected"), null);
        chip.Bind(Button.CommandProperty, ItemsControlViewModelBinding("SelectChipCommand"));
        chip.Bind(Button.CommandParameterProperty, new Binding("Key"));
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        return chip;
    });
}
