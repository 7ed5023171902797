/*
 * Immutable record of one room participant's call state, with a user id parsed from its identity.
 */
using System;

namespace Messenger.Client.Shared.Calls;

public sealed record RoomParticipant(
    string Identity,
    string Name,
    bool IsSelf,
    long Order,
    bool HasVideo = false,
    bool HasAudio = false,
    bool IsSharingScreen = false,
    bool IsSpeaking = false,
    long LastSpokeAt = 0)
{
    public Guid UserId
    {
        get
        {
            var first = Identity.IndexOf('.', StringComparison.Ordinal);
            var raw = first < 0 ? Identity : Identity[..first];
            // Parses only the text before the first dot, trying the hyphenless 32-digit form, then
            // other Guid formats; if neither parses, the result is Guid.Empty.
            return Guid.TryParseExact(raw, "N", out var parsed) || Guid.TryParse(raw, out parsed)
                ? parsed
                : Guid.Empty;
        }
    }
}
