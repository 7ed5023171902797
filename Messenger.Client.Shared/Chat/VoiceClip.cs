namespace Messenger.Client.Shared.Chat;

/// <summary>A voiced message ready to send: the encoded audio plus its display metadata.</summary>
public sealed record VoiceClip(
    byte[] Bytes, string ContentType, string FileName, int Seconds, IReadOnlyList<int> Waveform);
