namespace Messenger.Client.Core;

/// <summary>
/// Reports whether audio/video calling is supported on the current
/// platform, so the UI can hide call buttons where calls would fail.
/// </summary>
public sealed class CallCapability : ICallCapability
{
    public CallCapability(bool isSupported)
    {
        // The value is fixed at construction and never re-evaluated at runtime.
        IsSupported = isSupported;
    }

    public bool IsSupported { get; }
}
