using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Saves a downloaded attachment through the current client's native export mechanism.</summary>
public interface IAttachmentSaver
{
    /// <summary>
    /// The content stream belongs to the caller; the token may cancel a long export.
    /// </summary>
    Task SaveAsync(string fileName, string contentType, Stream content, CancellationToken cancellationToken = default);
}
