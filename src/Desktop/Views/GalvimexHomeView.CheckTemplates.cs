/*
 * Builds two item visuals for the home view in code: a banner with an optional action button, and
 * a check-result row with a status mark, text and ping. Each call returns a new control tree. Its
 * bindings name no source, so they resolve against whatever DataContext the hosting item gives
 * them. The banner's button is the exception: it looks up its command on the nearest enclosing
 * ItemsControl. Nothing is shared between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    private static class CheckTemplates
    {
        public static Control BuildAdviceBanner()
        {
            var banner = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(16, 12, 16, 12)
            };
            banner.Classes.Add("term-banner");
            banner.Classes.Add("info");

            // The star column lets the message take all leftover width and wrap, while the Auto
            // column keeps the button at its natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            banner.Child = grid;

            var message = new TextBlock
            {
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(message, 0);
            // The brush comes from a resource observable rather than a fixed value, so the text
            // colour follows changes to the TermText resource.
            message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TermText"));
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            grid.Children.Add(message);

            var action = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(action, 1);
            action.Classes.Add("term-secondary");
            // The command lives on the ItemsControl's DataContext, not on the banner item. Outside
            // an ItemsControl this binding finds no source and the button has no command.
            action.Bind(Button.CommandProperty, new Binding("DataContext.BannerActionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // The item's ActionKey is sent as the parameter, so a single command can serve every
            // banner and tell them apart.
            action.Bind(Button.CommandParameterProperty, new Binding("ActionKey"));
            action.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
            // Banners whose HasAction is false show only the message.
            action.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            grid.Children.Add(action);

            return banner;
        }

        public static Control BuildCheckRow()
        {
            // The three columns hold the mark, the details and the ping, with the details taking
            // the remaining width.
            var row = new Grid
            {
                Margin = new Thickness(16, 9, 16, 9),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };

            var mark = new TextBlock();
            Grid.SetColumn(mark, 0);
            mark.Classes.Add("term-mark");
            // Each flag toggles its own class independently, so styles on term-mark can colour the
            // mark per state.
            mark.BindClass("ok", new Binding("IsOk"), null!);
            mark.BindClass("slow", new Binding("IsSlow"), null!);
            mark.BindClass("fail", new Binding("IsFail"), null!);
            mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
            row.Children.Add(mark);

            var details = new StackPanel
            {
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(details, 1);
            row.Children.Add(details);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            details.Children.Add(header);

            var title = new TextBlock();
            title.Classes.Add("term-row-title");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            var subtitle = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                FontSize = 12.5
            };
            subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("TermMuted"));
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            header.Children.Add(subtitle);

            var hint = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            hint.Classes.Add("term-hint");
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            details.Children.Add(hint);

            // Top alignment keeps the ping level with the title when a long hint wraps and makes
            // the row taller.
            var ping = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(ping, 2);
            ping.Classes.Add("term-ping");
            ping.Bind(TextBlock.TextProperty, new Binding("PingText"));
            row.Children.Add(ping);

            return row;
        }
    }
}
