using System.Text.RegularExpressions;

namespace DeskKeeper.Core;

/// <summary>
/// Format klucza: DK-XXXXX-XXXXX-XXXXX-XXXXX (20 znaków ciała, 26 łącznie).
/// Crockford Base32 (bez I, L, O, U) — odporny na pomyłki przy ręcznym wpisywaniu.
/// Używane zarówno przez generator (ASCII), jak i przez aktywację w aplikacji.
/// </summary>
public static partial class LicenseKey
{
    /// <summary>Przyjmuje klucz z myślnikami/spacjami/małymi literami i zwraca format kanoniczny lub null.</summary>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var s = Separators().Replace(input.ToUpperInvariant(), "");
        // Only one leading "DK" is removed, so a body that itself starts with "DK" and is typed
        // without the prefix drops to 18 characters and is rejected.
        if (s.StartsWith("DK", StringComparison.Ordinal)) s = s[2..];
        if (!Body().IsMatch(s))
            return null;
        // The result is 3 + 5 + 1 + 5 + 1 + 5 + 1 + 5 = 26 characters, the length Mask expects.
        return $"DK-{s[..5]}-{s[5..10]}-{s[10..15]}-{s[15..]}";
    }

    /// <summary>Pierwsze 8 i ostatnie 5 znaków klucza kanonicznego: DK-XXXXX-•••••-•••••-XXXXX.</summary>
    public static string Mask(string key) => key.Length == 26
        ? key[..8] + "-•••••-•••••-" + key[^5..]
        : key;

    [GeneratedRegex(@"[\s\-]+")]
    private static partial Regex Separators();

    /// <summary>
    /// Exactly 20 characters from an alphabet without I, L, O and U, so those letters are refused
    /// rather than mapped to digits.
    /// </summary>
    [GeneratedRegex(@"^[0-9ABCDEFGHJKMNPQRSTVWXYZ]{20}$")]
    private static partial Regex Body();
}
