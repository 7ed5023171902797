/*
 * Enumerates the stages of a reverse login and the outcomes of a token refresh.
 */
namespace Messenger.Client.Shared.Auth;

public enum ReverseLoginPhase
{
    Idle,
    Starting,
    Waiting,
    CodeSent,
    Rejected,
    Expired,
    Failed
}

public enum TokenRefreshStatus
{
    Success,
    Rejected,
    Unavailable
}
