/*
 * Builds the home view's status row in code as a three-column grid holding a colored dot, a status
 * message and a latency label. Each piece is bound by path to the data context and takes its brush
 * from a theme resource. The two dots share the first column, and because one binds to IsRunning
 * and the other to its negation, only one is visible at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    private static Control BuildStatusRow()
    {
        // The star column takes whatever width the two Auto columns leave, which is what lets the
        // status text trim with an ellipsis instead of pushing the latency label out.
        var grid = new Grid
        {
            Margin = new Thickness(0, 6, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        grid.Children.Add(CreateStatusDot("TermPingGood", "IsRunning"));
        grid.Children.Add(CreateStatusDot("TermMuted", "!IsRunning"));

        var statusText = new TextBlock
        {
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        grid.Children.Add(statusText);
        Grid.SetColumn(statusText, 1);
        // Binding to the resource observable, rather than reading the brush once, lets the color
        // follow later changes to the TermText resource.
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("TermText"));
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var latencyText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 12.5
        };
        grid.Children.Add(latencyText);
        Grid.SetColumn(latencyText, 2);
        latencyText.Bind(TextBlock.ForegroundProperty, latencyText.GetResourceObservable("TermMuted"));
        // When HasLatency is false the label is hidden, so its Auto column shrinks to nothing and
        // the status text gets that width.
        latencyText.Bind(Visual.IsVisibleProperty, new Binding("HasLatency"));
        latencyText.Bind(TextBlock.TextProperty, new Binding("Latency"));

        return grid;
    }

    private static Ellipse CreateStatusDot(string fillResourceKey, string visibilityPath)
    {
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);
        // The fill key is looked up from the dot's own position in the tree.
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable(fillResourceKey));
        dot.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return dot;
    }
}
