namespace Messenger.Client.Core
{
    /// <summary>То, с чем клиент представился при входе: платформа сборки, номер сборки и —
    /// если известны — устройство и версия ОС.</summary>
    public sealed record ClientBuildInfo(string Platform, string Version, string? DeviceName = null, string? SystemName = null);
}
