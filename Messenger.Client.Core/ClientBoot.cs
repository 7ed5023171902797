/*
 * Immutable records holding startup timings for each named stage with JIT counters, an overall
 * startup summary with a warm flag, and the display data for an in-app notice.
 */
using System.Runtime;

namespace Messenger.Client.Core;

public sealed record StartupStage(string Name, double Seconds, double JitMs, long JitMethods);

public sealed record StartupSummary(
    bool Warm,
    double WarmSeconds,
    IReadOnlyList<StartupStage> Stages,
    long JitMethods,
    double JitMs);

public sealed record InAppNotice(
    string Id,
    string Title,
    string Body,
    string Url,
    MessageNotificationKind Kind,
    Guid AvatarUserId,
    string AvatarName);
