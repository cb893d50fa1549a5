/*
 * Shows an amount in a TextBlock as four runs: prefix, whole part, cents and suffix. The middle
 * two runs use Consolas, and the cents run is drawn with the theme's secondary text brush, which
 * is applied again whenever the element's theme changes. The runs are created once, and later
 * calls only update text that has changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace TELTADOR;

static class BalanceText
{
    internal static void Set(TextBlock target, string amount, string prefix = "", string suffix = "")
    {
        var dot = amount.IndexOf('.');
        var whole = dot < 0 ? amount : amount[..dot];
        // For "12.34", whole is "12" and cents is ".34", keeping the dot; for "12", cents is
        // empty. Only the first dot splits the amount.
        var cents = dot < 0 ? "" : amount[dot..];

        var inlines = target.Inlines;
        // A count of exactly four marks a block that is already set up. Any other count, including
        // zero, clears the block and rebuilds it, adding one more theme handler each time.
        if (inlines.Count != 4)
        {
            inlines.Clear();
            var consolas = new FontFamily("Consolas");
            inlines.Add(new Run());
            inlines.Add(new Run { FontFamily = consolas });
            inlines.Add(new Run { FontFamily = consolas });
            inlines.Add(new Run());
            Tint(target);
            target.ActualThemeChanged += (element, _) => Tint((TextBlock)element);
        }

        Write((Run)inlines[0], prefix);
        Write((Run)inlines[1], whole);
        Write((Run)inlines[2], cents);
        Write((Run)inlines[3], suffix);
    }

    static void Tint(TextBlock target)
    {
        if (target.Inlines.Count == 4)
            ((Run)target.Inlines[2]).Foreground =
                (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
    }

    static void Write(Run part, string text)
    {
        // Text is assigned only when it differs, which avoids needless text updates on repeated
        // calls.
        if (part.Text != text) part.Text = text;
    }
}
