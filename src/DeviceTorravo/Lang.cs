using System.Globalization;

namespace DeviceTorravo
{
    // Texte der Oberfläche. Der deutsche Text ist zugleich der Schlüssel; eine andere Sprache gibt es nicht.
    internal static class Lang
    {
        // Zahlen und Dezimalkomma wie im Deutschen.
        public static readonly CultureInfo Numbers = CultureInfo.GetCultureInfo("de-DE");

        // Ohne Argumente bleibt der Text, wie er ist, geschweifte Klammern brauchen dort kein
        // Escape. Diese Form dient auch DropDown.Translate als Func<string, string>.
        public static string T(string text) { return text; }

        /// <summary>
        /// Returns the text with its {0}, {1} … placeholders filled as string.Format does.
        /// </summary>
        public static string T(string text, params object[] args)
        {
            return string.Format(text, args);
        }
    }
}
