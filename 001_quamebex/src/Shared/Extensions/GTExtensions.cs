/*
 * Treats null, empty and whitespace-only strings alike as empty.
 */
namespace Shared.Extensions;

public static class GTExtensions
{
    public static bool IsEmpty(this string str)
    {
        return string.IsNullOrWhiteSpace(str);
    }
}
