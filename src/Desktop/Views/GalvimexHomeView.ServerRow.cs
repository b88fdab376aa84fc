/*
 * Builds, in code, the clickable row shown for each server item in this view, and holds a small
 * helper that reacts when a control becomes visible. BuildTermRow makes a Button whose content is
 * a four-column grid: a round badge with text, a title and caption, a ping label and a check mark.
 * Every item-dependent value and class comes from ItemBinding, which reads one property of the
 * row's DataContext. The row's command is the exception: it is taken from the view model of the
 * enclosing ItemsControl, and the item itself is passed as its parameter.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    /// <summary>
    /// Set owner, control and name before subscribing OnPropertyChanged. All three are dereferenced
    /// with the null-forgiving operator, so a missing field throws once IsVisible turns true. A
    /// false or non-bool value does nothing.
    /// </summary>
    private sealed class ShownWatcher
    {
        public Control? control;
        public string? name;
        public GalvimexHomeView? owner;

        public ShownWatcher() { }

        internal void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.IsVisibleProperty)
            {
                var value = e.NewValue;
                if (value is bool visible && visible)
                {
                    owner!.OnShown(control!, name!);
                }
            }
        }
    }

    /// <summary>
    /// Each call makes a one-step path that reads the property from the DataContext through
    /// INotifyPropertyChanged, so the row updates when the item raises PropertyChanged.
    /// </summary>
    private static CompiledBinding ItemBinding(IPropertyInfo property)
    {
        return new CompiledBinding(new CompiledBindingPathBuilder()
            .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build());
    }

    private static Control BuildTermRow()
    {
        var row = new Button();
        row.Classes.Add("term-row");
        // The "selected" class and the check mark's visibility both read cpa, so the check appears
        // exactly when the row is styled as selected.
        row.BindClass("down", ItemBinding(XamlIlHelpers.coy()), null);
        row.BindClass("selected", ItemBinding(XamlIlHelpers.cpa()), null);
        // The command comes from the nearest ItemsControl's DataContext, not from the row's item,
        // so a row placed outside an ItemsControl bound to GalvimexHomeViewModel gets no command.
        row.Bind(Button.CommandProperty, new CompiledBinding(new CompiledBindingPathBuilder()
            .Ancestor(typeof(ItemsControl), 0)
            .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
            .TypeCast<GalvimexHomeViewModel>()
            .Property(XamlIlHelpers.cop(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
            .Build()));
        // The parameter is the bound item value from cpc, which tells the shared command which row
        // was pressed.
        row.Bind(Button.CommandParameterProperty, ItemBinding(XamlIlHelpers.cpc()));

        // The badge, ping and check columns size to their content, and the info column takes all
        // the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        row.Content = grid;

        var badge = new Panel
        {
            Width = 30,
            Height = 30,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var dot = new Ellipse();
        badge.Children.Add(dot);
        // Binding to the resource observable, rather than reading the resource once, lets the fill
        // follow later changes to TermSurface2.
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("TermSurface2"));

        var badgeText = new TextBlock();
        badgeText.Classes.Add("term-badge");
        badge.Children.Add(badgeText);
        badgeText.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.cpe()));

        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var title = new TextBlock();
        title.Classes.Add("term-row-title");
        info.Children.Add(title);
        title.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.cpg()));

        var caption = new TextBlock();
        caption.Classes.Add("term-row-caption");
        info.Children.Add(caption);
        caption.Bind(Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.cpi()));
        // Visibility and text come from separate item properties, so the caption can be hidden
        // even when it has text.
        caption.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.cpk()));

        var ping = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(ping, 2);
        ping.Classes.Add("term-ping");
        grid.Children.Add(ping);
        // The three classes are bound independently, and row styles map them to colours.
        ping.BindClass("bad", ItemBinding(XamlIlHelpers.cpm()), null);
        ping.BindClass("good", ItemBinding(XamlIlHelpers.cpo()), null);
        ping.BindClass("mid", ItemBinding(XamlIlHelpers.cpq()), null);
        ping.Bind(TextBlock.TextProperty, ItemBinding(XamlIlHelpers.cps()));

        var check = new Path
        {
            Width = 14,
            Height = 11,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M1 6 L5 10 L13 1")
        };
        Grid.SetColumn(check, 3);
        grid.Children.Add(check);
        check.Bind(Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.cpa()));
        // Uniform stretch scales the check geometry to fit the 14 by 11 box without distorting it.
        check.Stretch = Stretch.Uniform;
        check.Bind(Shape.StrokeProperty, check.GetResourceObservable("TermPingGood"));
        check.StrokeLineCap = PenLineCap.Round;
        check.StrokeThickness = 2;

        return row;
    }
}
