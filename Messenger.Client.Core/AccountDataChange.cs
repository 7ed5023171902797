/*
 * Records which account data types changed, optionally within one conversation.
 */
namespace Messenger.Client.Core
{
    /// <summary>Что успело поменяться в account data.</summary>
    public readonly record struct AccountDataChange(System.Guid? ConversationId, System.Collections.Generic.IReadOnlyCollection<string>? Types)
    {
        /// <summary>
        /// Default has null Types, so Touches is true for every type.
        /// </summary>
        public static AccountDataChange All => default;

        public bool Touches(string type) => Types is null || Types.Contains(type);
    }
}
