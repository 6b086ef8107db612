using System.Text;

namespace Submersion.Model
{
    /// <summary>
    /// Code de session saisi par le joueur : normalisation (sans espaces,
    /// tirets ni tabulations, en majuscules) et validation (6 à 8
    /// caractères A-Z ou 0-9).
    /// </summary>
    public static class SessionCode
    {
        public static string Normalize(string input)
        {
            // Null becomes empty, which IsValid rejects.
            if (input == null) return "";
            var sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Only space, hyphen and tab are removed. Any other whitespace stays and fails
                // validation.
                if (c == ' ' || c == '-' || c == '\t') continue;
                // char.ToUpper uses the current culture. Accented letters stay outside A-Z and
                // fail validation.
                sb.Append(char.ToUpper(c));
            }
            return sb.ToString();
        }

        public static bool IsValid(string normalized)
        {
            if (normalized == null) return false;
            int length = normalized.Length;
            return length >= 6 && length <= 8 && IsAlphanumeric(normalized);
        }

        private static bool IsAlphanumeric(string s)
        {
            foreach (char c in s)
            {
                // ASCII ranges only.
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9'))
                    return false;
            }
            return true;
        }
    }
}
