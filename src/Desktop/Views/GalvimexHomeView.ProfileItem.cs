/*
 * Builds a profile list item entirely in code: a hairline divider, a row with the title, status
 * pills and subtitle beside a three-dot "more" button, and an action bar below it with edit,
 * toggle and delete buttons. Plain bindings such as Title, IsActive, IsExpanded and Id resolve
 * against the item's own DataContext. Commands and localized strings come from the DataContext of
 * the nearest ancestor ItemsControl through AncestorBinding. Colors are bound to theme resource
 * keys through BindResource, so they follow resource changes rather than being fixed at build
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    /// <summary>
    /// Each call returns a new, unparented tree with no DataContext of its own, so every binding
    /// stays empty until the tree sits inside an ItemsControl whose item exposes the item
    /// properties.
    /// </summary>
    private static Control BuildProfileItem()
    {
        var root = new StackPanel();

        var divider = new Border
        {
            Height = 0.5,
            Margin = new Thickness(0, 8, 0, 0)
        };
        BindResource(divider, Border.BackgroundProperty, "TermLine");
        root.Children.Add(divider);

        var row = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        root.Children.Add(row);

        var info = new StackPanel
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };
        Grid.SetColumn(info, 0);
        row.Children.Add(info);

        var header = new WrapPanel { Orientation = Orientation.Horizontal };
        info.Children.Add(header);

        var title = new TextBlock
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(title, TextBlock.ForegroundProperty, "TermText");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        // Each pill shows only while its flag on the item is true, and only the Active pill gets
        // the accent text class.
        header.Children.Add(CreatePill("IsActive", "Strings.Active", true));
        header.Children.Add(CreatePill("IsDefault", "Strings.Default", false));
        header.Children.Add(CreatePill("IsShared", "Strings.Shared", false));
        header.Children.Add(CreatePill("IsExpired", "Strings.Expired", false));

        var subtitle = new TextBlock { FontSize = 12.5 };
        BindResource(subtitle, TextBlock.ForegroundProperty, "TermMuted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        info.Children.Add(subtitle);

        var moreButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10)
        };
        Grid.SetColumn(moreButton, 1);
        moreButton.Classes.Add("term-text");
        // The button does not change anything itself: it sends the item Id to the list's command,
        // and the action bar below appears only once the item's IsExpanded becomes true.
        moreButton.Bind(Button.CommandProperty, AncestorBinding("ToggleExpandCommand"));
        moreButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        moreButton.Bind(ToolTip.TipProperty, AncestorBinding("Strings.More"));

        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };
        // Three 4 px dots with 3 px spacing make a glyph 18 px wide, which sits inside the
        // button's 10 px padding.
        for (var i = 0; i < 3; i++)
        {
            var dot = new Ellipse { Width = 4, Height = 4 };
            BindResource(dot, Shape.FillProperty, "TermMuted");
            dots.Children.Add(dot);
        }
        moreButton.Content = dots;
        row.Children.Add(moreButton);

        var actions = new WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Orientation = Orientation.Horizontal
        };
        // When hidden, the action bar is left out of layout entirely, so a collapsed item takes
        // only the divider and row height.
        actions.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(actions);

        var editButton = CreateActionButton();
        editButton.Bind(Button.CommandProperty, AncestorBinding("EditCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        editButton.Bind(ContentControl.ContentProperty, AncestorBinding("Strings.Edit"));
        actions.Children.Add(editButton);

        var toggleButton = CreateActionButton();
        // The toggle button has its own visibility on top of the bar's, so it shows only when the
        // item is both expanded and CanToggle is true; its label comes from the item, not from the
        // shared strings.
        toggleButton.Bind(Visual.IsVisibleProperty, new Binding("CanToggle"));
        toggleButton.Bind(Button.CommandProperty, AncestorBinding("ToggleCommand"));
        toggleButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        toggleButton.Bind(ContentControl.ContentProperty, new Binding("ToggleText"));
        actions.Children.Add(toggleButton);

        var deleteButton = CreateActionButton();
        // The delete button's foreground is bound to the TermErr resource, which sets it apart
        // from the other action buttons.
        BindResource(deleteButton, TemplatedControl.ForegroundProperty, "TermErr");
        deleteButton.Bind(Button.CommandProperty, AncestorBinding("DeleteCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding("Id"));
        deleteButton.Bind(ContentControl.ContentProperty, AncestorBinding("Strings.Delete"));
        actions.Children.Add(deleteButton);

        return root;
    }

    private static Border CreatePill(string visiblePath, string textPath, bool accent)
    {
        var pill = new Border();
        pill.Classes.Add("term-pill");
        pill.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var text = new TextBlock();
        text.Classes.Add("term-pill-text");
        if (accent)
        {
            text.Classes.Add("accent");
        }
        text.Bind(TextBlock.TextProperty, AncestorBinding(textPath));
        pill.Child = text;

        return pill;
    }

    private static Button CreateActionButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 6),
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 13
        };
        button.Classes.Add("term-secondary");
        return button;
    }

    /// <summary>
    /// Prefixes the path with "DataContext." and walks up to the nearest ItemsControl, so
    /// "Strings.Edit" reads DataContext.Strings.Edit on that control rather than on the item.
    /// </summary>
    private static Binding AncestorBinding(string path)
    {
        return new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    /// <summary>
    /// GetResourceObservable pushes the current value for the key and then any later value, so a
    /// theme switch recolors controls that already exist.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
