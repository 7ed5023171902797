/*
 * Call device controls that do nothing: the speakerphone is never supported or on, and each call
 * step completes at once.
 */
namespace Messenger.Client.Core;

public sealed class UnsupportedCallDeviceControls : ICallDeviceControls
{
    public bool SupportsSpeakerphone => false;
    public bool IsSpeakerphoneOn => false;

    public Task BeginCallAsync(bool video) => Task.CompletedTask;
    public Task SetSpeakerphoneAsync(bool enabled) => Task.CompletedTask;
    public Task EndCallAsync() => Task.CompletedTask;
}
