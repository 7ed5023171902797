/*
 * Null-object lookup: Find returns null for every file name and size.
 */
namespace Messenger.Client.Core.Media;

public sealed class NoPickedMedia : IPickedMedia
{
    public IPickedFile? Find(string fileName, long size) => null;
}
