using System.Globalization;
using System.Text;

namespace Beacon.Core;

public static class ViewerDisplayText
{
    /// <summary>Keeps letters, digits, marks, punctuation and single spaces; drops emoji and other symbols.</summary>
    public static string WithoutSymbols(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var kept = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.OtherSymbol or UnicodeCategory.MathSymbol or UnicodeCategory.ModifierSymbol
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.Format or UnicodeCategory.Control)
                continue;
            kept.Append(rune.ToString());
        }
        return string.Join(' ', kept.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Nickname, else display name, without symbols; the username when nothing is left.</summary>
    public static string NameOf(ViewerProfile viewer)
    {
        var shown = WithoutSymbols(string.IsNullOrWhiteSpace(viewer.Nickname) ? viewer.DisplayName : viewer.Nickname);
        return string.IsNullOrWhiteSpace(shown) ? viewer.Username : shown;
    }
}
