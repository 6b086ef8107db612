using System;
using System.Globalization;
using System.Text;

namespace Submersion.Model.Puzzles;

/// <summary>
/// Encodage canonique des mots du clavier de mot : 1 à 6 lettres A–Z, base 27
/// (1 = « A »… 26 = « Z », première lettre = chiffre de poids fort). Sert au champ « answer »
/// des claviers de mot : un mot y est toujours aussi un <em>nombre</em>.
/// </summary>
public static class WordCode
{
    public const int MaxLetters = 6;
    /// <summary>
    /// This equals 27⁶ − 1 and fits in an int.
    /// </summary>
    public const int MaxCode = 387_420_488; // ZZZZZZ = 26·27⁵ + … + 26·27⁰

    /// <summary>Mot (accents et espaces écartés, casse indifférente) → code ; lève
    /// <see cref="ArgumentException"/> hors 1–6 lettres A–Z.</summary>
    public static int Encode(string word)
    {
        if (word is null) throw new ArgumentNullException(nameof(word));
        // FormD splits an accented letter into its base letter and a combining mark, which is
        // skipped below, so "É" counts as "E". Only leading and trailing whitespace is removed;
        // any other non-letter throws.
        var s = word.Trim().Normalize(NormalizationForm.FormD);
        var code = 0;
        var letters = 0;
        foreach (var ch in s)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            var u = char.ToUpperInvariant(ch);
            // The count rises only for valid letters, so a seventh letter throws before the code
            // can exceed MaxCode. "CAB" gives 3·729 + 1·27 + 2 = 2216.
            if (u is < 'A' or > 'Z' || ++letters > MaxLetters)
                throw new ArgumentException("Un mot de 1 à 6 lettres A–Z est attendu (accents admis).", nameof(word));
            code = checked(code * 27 + (u - 'A' + 1));
        }
        // Empty input, or input made only of combining marks, ends here.
        if (letters == 0) throw new ArgumentException("Le mot est vide.", nameof(word));
        return code;
    }

    /// <summary>
    /// Vrai pour un code de mot canonique : compris entre 1 et <see cref="MaxCode"/>, sans aucun
    /// chiffre nul en base 27.
    /// </summary>
    public static bool IsValid(int code)
    {
        if (code is <= 0 or > MaxCode) return false;
        // Encode never yields a zero digit. 27, which is "A" followed by a zero digit, is
        // rejected.
        for (; code > 0; code /= 27)
            if (code % 27 == 0) return false;
        return true;
    }

    /// <summary>Code → mot (lettres en majuscules) ; lève <see cref="ArgumentOutOfRangeException"/>
    /// hors la forme 1–6.</summary>
    public static string Decode(int code)
    {
        if (!IsValid(code)) throw new ArgumentOutOfRangeException(nameof(code), "Encodage de mot invalide.");
        // IsValid ensures at most six base-27 digits, filled from the right.
        Span<char> buf = stackalloc char[MaxLetters];
        var i = MaxLetters;
        while (code > 0)
        {
            // Digit 1 becomes 'A' and 26 becomes 'Z'. IsValid rules out 0.
            buf[--i] = (char)('A' + code % 27 - 1);
            code /= 27;
        }
        return new string(buf[i..]);
    }
}
