using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Reports real-time audio/video call media capability.</summary>
public interface ICallCapability
{
    /// <summary>Reports whether this client can open microphone/camera and play remote audio.</summary>
    bool IsSupported { get; }

}

/// <summary>Advanced controls for an in-call audio session.</summary>
public interface ICallDeviceControls
{
    /// <summary>
    /// Speaker routing is only meaningful when this is true; otherwise the on state stays false.
    /// </summary>
    bool SupportsSpeakerphone { get; }
    bool IsSpeakerphoneOn { get; }

    /// <summary>Configures audio-session routing while a conversation is active.</summary>
    Task BeginCallAsync(bool video);

    /// <summary>Routes call audio to the external speaker or back.</summary>
    Task SetSpeakerphoneAsync(bool enabled);

    /// <summary>Releases this interaction's temporary audio-session configuration.</summary>
    Task EndCallAsync();
}
