/*
 * Stand-in for the engine's core library: the one string extension the plugin calls.
 */
namespace Elements.Core
{
    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);
    }
}
