namespace Messenger.Client.Core;

/// <summary>Supplies the server mount point for the auth API.</summary>
public interface IAuthEndpointProvider
{
    /// <summary>
    /// Auth API routes are built relative to this mount point.
    /// </summary>
    string BasePath { get; }
}
