namespace Messenger.Client.Core
{
    /// <summary>
    /// At records when the crash or exit happened.
    /// </summary>
    public sealed record CrashRecord(string Kind, string Description, System.DateTimeOffset At);

    /// <summary>Журнал аварийных завершений: последнее падение и недавние выходы процесса.</summary>
    public interface ICrashJournal
    {
        CrashRecord? LastCrash { get; }

        string RecentExits { get; }

        void Clear();
    }

    /// <summary>Заглушка: журнала нет, падений не отмечено.</summary>
    public sealed class NoCrashJournal : ICrashJournal
    {
        /// <summary>
        /// Always reports no crash, an empty exit list, and clearing does nothing.
        /// </summary>
        public CrashRecord? LastCrash => null;
        public string RecentExits => "";
        public void Clear() { }
    }
}
