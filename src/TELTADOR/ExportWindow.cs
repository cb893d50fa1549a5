/*
 * Asks whether to export all addresses of the wallet or only the selected one. OnlySelected is
 * true when the selected address alone is to be exported.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TELTADOR;

internal sealed class ExportWindow : ContentDialog
{
    readonly RadioButton selected;

    internal ExportWindow(int count, string address)
    {
        Title = "Export wallet";
        PrimaryButtonText = "Export";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        var all = new RadioButton { Content = count == 1 ? "The wallet's address" : $"All {count} addresses", GroupName = "Export", IsChecked = true };
        selected = new RadioButton { Content = "Only the selected address", GroupName = "Export", IsEnabled = count > 1 };
        var body = new StackPanel { Spacing = 8, MinWidth = 360 };
        body.Children.Add(all);
        body.Children.Add(selected);
        body.Children.Add(new TextBlock { Text = address, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, Opacity = .72 });
        body.Children.Add(new TextBlock { Text = "The file holds private keys in encrypted form. Keep it safe.", TextWrapping = TextWrapping.Wrap, Opacity = .72 });
        Content = body;
    }

    internal bool OnlySelected => selected.IsChecked == true;
}
