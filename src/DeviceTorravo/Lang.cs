using System.Globalization;

namespace DeviceTorravo
{
    // Texte der Oberfläche. Der deutsche Text ist zugleich der Schlüssel; eine andere Sprache gibt es nicht.
    internal static class Lang
    {
        // Zahlen und Dezimalkomma wie im Deutschen.
        public static readonly CultureInfo Numbers = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Returns the text with its {0}, {1} … placeholders filled as string.Format does. Without
        /// arguments the text is returned as is, so literal braces need no escaping there.
        /// </summary>
        // Die Form mit einem Argument dient DropDown.Translate als Func<string, string>.
        public static string T(string text) { return text; }

        public static string T(string text, params object[] args)
        {
            return string.Format(text, args);
        }
    }
}
