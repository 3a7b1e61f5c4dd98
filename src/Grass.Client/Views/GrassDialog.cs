namespace Grass.Client.Views;

/// <summary>Message boxes with Grass's titles; they need no owner window, so they work during startup.</summary>
public static class GrassDialog
{
    public static void Show(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirm(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
