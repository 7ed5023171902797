using Messenger.Contracts;

namespace Messenger.Client.Shared.Chat;

/// <summary>The chosen chip of the chat list (All, Unread, Groups), shared by the bar and the list.</summary>
public sealed class ConversationFilter
{
    public ConversationScope Scope { get; private set; }

    public event Action? Changed;

    public void Select(ConversationScope scope)
    {
        if (Scope == scope) return;
        Scope = scope;
        Changed?.Invoke();
    }

    /// <summary>The chips are worth showing only once there is a list to narrow.</summary>
    public bool IsVisible(IReadOnlyList<ConversationSummaryDto> items) => items.Count > 0;

    public bool Matches(ConversationSummaryDto summary) => Scope switch
    {
        ConversationScope.Unread => summary.Unread > 0,
        ConversationScope.Groups => summary.Type != "Direct",
        _ => true
    };

    public static string Label(ConversationScope scope) => scope switch
    {
        ConversationScope.Unread => "Непрочитанные",
        ConversationScope.Groups => "Группы",
        _ => "Все"
    };
}
