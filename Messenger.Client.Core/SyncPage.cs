using Messenger.Contracts;

namespace Messenger.Client.Core
{
    /// <summary>Одна страница синхронизации: курсор, признак снимка и беседы страницы.</summary>
    public sealed record SyncPage(string? Cursor, bool Snapshot, System.Collections.Generic.IReadOnlyList<SyncConversationDto> Conversations);
}
