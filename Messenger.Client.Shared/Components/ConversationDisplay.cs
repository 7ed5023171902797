/*
 * Derives a conversation's display name, initials and avatar colour from its optional title,
 * falling back to its Guid when the title is blank. The same input always yields the same colour.
 */
namespace Messenger.Client.Shared.Components;

public static class ConversationDisplay
{
    static readonly string[] Colors =
    [
        "#5856a0", "#854884", "#984444", "#8e4e02",
        "#6d5e00", "#306b2f", "#006a68", "#006496"
    ];

    public static string Name(string? title, Guid id)
        => string.IsNullOrWhiteSpace(title) ? "Беседа " + id.ToString()[..8] : title;

    public static string Initials(string? title, Guid id)
    {
        var words = Name(title, id).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        // A single word gives its first two letters, for example "anna" → "AN". A one-letter word
        // gives just that letter. Two or more words give the first letter of each of the first
        // two.
        if (words.Length == 1) return (words[0].Length >= 2 ? words[0][..2] : words[0][..1]).ToUpperInvariant();
        return (words[0][..1] + words[1][..1]).ToUpperInvariant();
    }

    public static string Color(string? title, Guid id)
    {
        // The colour key is the raw title, or the full Guid string when the title is blank.
        var key = string.IsNullOrWhiteSpace(title) ? id.ToString() : title!;
        unchecked
        {
            var hash = 0;
            foreach (var character in key)
                hash = hash * 31 + character;
            // Overflow wraps because of unchecked, so the hash can be negative. Adding Length
            // before the second modulo keeps the index in 0–7. For example, "ab" gives
            // 97*31+98=3105, and 3105%8=1.
            return Colors[(hash % Colors.Length + Colors.Length) % Colors.Length];
        }
    }
}
