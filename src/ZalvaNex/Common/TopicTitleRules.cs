/*
 * Length rules for topic titles, plus a helper that appends a copy number within MaxLength.
 */
namespace ZalvaNex.Common;

public static class TopicTitleRules
{
    public const int MinLength = 3;
    public const int MaxLength = 200;
    public const string LengthError = "Topic name must be between 3 and 200 characters.";

    public static bool HasValidLength(string? title)
    {
        // Null fails; whitespace is trimmed first, so "  ab  " counts 2 and fails.
        var length = title?.Trim().Length;

        return length is not null and >= MinLength and <= MaxLength;
    }

    // Keep suffixed duplicate names within the public name rules.
    public static string WithSuffix(string title, int copy)
    {
        var suffix = $" ({copy})";
        // For a 200-character title and copy 2, the suffix " (2)" is 4 characters, so 196 are
        // kept.
        var length = Math.Min(title.Length, MaxLength - suffix.Length);
        // Avoids cutting a surrogate pair in half.
        if (length > 0 && char.IsHighSurrogate(title[length - 1]))
        {
            length--;
        }

        return title[..length].TrimEnd() + suffix;
    }
}
