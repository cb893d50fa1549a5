/*
 * Asks for the wallet password. When creating, the password is typed twice and the primary button
 * stays disabled until both match and the password has at least MinimumLength characters;
 * otherwise any non-empty password enables it. TakePassword hands the password on and clears the
 * boxes; ClearPassword clears them after a cancel or failure.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TELTADOR;

internal sealed class PasswordWindow : ContentDialog
{
    const int MinimumLength = 16;
    readonly PasswordBox password = new() { Header = "Wallet password", MaxLength = 1024 };
    readonly PasswordBox repeat = new() { Header = "Repeat password", MaxLength = 1024 };

    /// <param name="miningAddress">A 100-character mining address was typed before creating: the
    /// node keeps mining to it, and the dialog says so.</param>
    internal PasswordWindow(string title, bool creating, bool miningAddress)
    {
        Title = title;
        PrimaryButtonText = title;
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        if (Application.Current.Resources["AccentButtonStyle"] is Style accentStyle) PrimaryButtonStyle = accentStyle;
        var body = new StackPanel { Spacing = 12, MinWidth = 360 };
        body.Children.Add(password);
        if (creating)
        {
            body.Children.Add(repeat);
            body.Children.Add(new TextBlock { Text = $"Use at least {MinimumLength} characters. The password encrypts the wallet file and cannot be recovered.", TextWrapping = TextWrapping.Wrap, Opacity = .72 });
            if (miningAddress) body.Children.Add(new TextBlock { Text = "Mining rewards keep going to the address you typed.", TextWrapping = TextWrapping.Wrap, Opacity = .72 });
        }
        Content = body;
        void Check() => IsPrimaryButtonEnabled = creating
            ? password.Password.Length >= MinimumLength && password.Password == repeat.Password
            : password.Password.Length > 0;
        password.PasswordChanged += (_, _) => Check();
        repeat.PasswordChanged += (_, _) => Check();
        Check();
    }

    internal string TakePassword()
    {
        string value = password.Password;
        ClearPassword();
        return value;
    }

    internal void ClearPassword() => password.Password = repeat.Password = "";
}
