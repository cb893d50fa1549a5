/*
 * Asks for the label of a wallet address, showing the address, its current label and the name it
 * has without one (the placeholder). AddressName is the label typed, trimmed; empty removes it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TELTADOR;

internal sealed class AddressNameWindow : ContentDialog
{
    readonly TextBox name;

    internal AddressNameWindow(string address, string label, string placeholder)
    {
        Title = "Name address";
        PrimaryButtonText = "Save";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        name = new TextBox { Header = "Name", Text = label, PlaceholderText = placeholder, MaxLength = 64 };
        var body = new StackPanel { Spacing = 12, MinWidth = 360 };
        body.Children.Add(new TextBlock { Text = address, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        body.Children.Add(name);
        Content = body;
    }

    internal string AddressName => name.Text.Trim();
}
