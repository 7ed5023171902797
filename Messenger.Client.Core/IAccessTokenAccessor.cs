using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Obtains credentials used by outgoing API calls.</summary>
public interface IAccessTokenAccessor
{
    /// <summary>Returns the current bearer token, or null for anonymous clients.</summary>
    Task<string?> GetAccessTokenAsync();
}
