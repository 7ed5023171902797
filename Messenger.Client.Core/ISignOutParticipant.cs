using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>A platform participant invoked after the client signs out.</summary>
public interface ISignOutParticipant
{
    /// <summary>
    /// Called after sign-out completes, so stored tokens may already be cleared.
    /// </summary>
    Task SignedOutAsync();
}
