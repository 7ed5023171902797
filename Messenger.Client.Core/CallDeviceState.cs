namespace Messenger.Client.Core
{
    /// <summary>Состояние идущего звонка — голосового или видео: идентификатор, заголовок,
    /// момент соединения и признак группового звонка.</summary>
    public sealed record CallDeviceState(string CallId, string Title, bool Video,
        System.DateTimeOffset? ConnectedAt = null, bool Group = false);
}
