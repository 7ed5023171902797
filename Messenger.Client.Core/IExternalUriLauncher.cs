using System;
using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Opens a link in the platform handler for its scheme.</summary>
public interface IExternalUriLauncher
{
    /// <summary>
    /// Returns false when no handler opened the link for its scheme.
    /// </summary>
    Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default);
}
