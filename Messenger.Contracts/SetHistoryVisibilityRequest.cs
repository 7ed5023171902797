/*
 * Carries the visibility as a plain string; no allowed values are checked here.
 */
namespace Messenger.Contracts;

public sealed record SetHistoryVisibilityRequest(
    string Visibility);
