/*
 * Turns objects into text, with null giving "", and into int, with anything unparseable such as
 * "1.5" giving 0.
 */
namespace Torvoza.Core
{
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static int ConvertToInt(object value)
        {
            return int.TryParse(ConvertToString(value), out var result) ? result : 0;
        }
    }
}
