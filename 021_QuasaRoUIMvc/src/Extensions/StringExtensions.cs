/*
 * Shortens to count − 1 characters, trims trailing punctuation and spaces, then appends "...";
 * "Hello, world" at 7 gives "Hello...".
 */
namespace QuasaRo.UI.Mvc.Extensions
{
    public static class StringExtensions
    {
        public static string Truncate(this string s, int count)
        {
            if (s.Length <= count) return s;

            s = s.Substring(0, count - 1);
            char[] charsToTrim = { '.', ',', ' ', '-', '\'', '´' };
            return s.TrimEnd(charsToTrim) + "...";
        }
    }
}
