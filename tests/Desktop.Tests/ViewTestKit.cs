using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Desktop.Tests;

/// <summary>What the view tests do as a user does: lay the window out and click its buttons.</summary>
public static class ViewTestKit
{
    public static void Layout(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    /// <summary>Clicks the visible button showing this text.</summary>
    public static void Click(Window window, Visual root, string text)
    {
        Layout(window);
        Click(window, root.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible
            && (b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text))));
    }

    /// <summary>Clicks the button at its centre, through the window's input.</summary>
    public static void Click(Window window, Button button)
    {
        Layout(window);
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Layout(window);
    }
}
