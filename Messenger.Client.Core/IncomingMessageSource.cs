using Messenger.Contracts;

namespace Messenger.Client.Core;

/// <summary>Distinguishes a catch-up delivery from a live event.</summary>
public enum IncomingMessageSource { Realtime, CatchUp }
