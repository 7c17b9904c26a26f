/*
 * Converts between standard Base64 and its URL-safe form by swapping characters and dropping or
 * restoring the = padding.
 */
using System.Text;

namespace TordaTix.Core.Licensing;

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        var normalized = value
            .Replace('-', '+')
            .Replace('_', '/');

        // Pads the length up to a multiple of four: a length of 6 leaves 2, so two '=' are added.
        // A remainder of 1 still fails in FromBase64String.
        var padding = normalized.Length % 4;
        if (padding > 0)
        {
            normalized = normalized.PadRight(normalized.Length + (4 - padding), '=');
        }

        return Convert.FromBase64String(normalized);
    }

    public static string Encode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static string Encode(string value)
    {
        return Encode(Encoding.UTF8.GetBytes(value));
    }
}
