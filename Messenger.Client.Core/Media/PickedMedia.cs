/*
 * Abstractions for files found by name and size, which can be read as streams or compressed into a
 * video file. CompressedVideoFile owns its output file on disk and deletes it when disposed.
 */
namespace Messenger.Client.Core.Media;

public sealed record VideoCompressionTarget(int ShortSide, int Bitrate, bool StripMetadata);

public sealed class CompressedVideoFile : IDisposable
{
    private string path;
    private int width;
    private int height;
    private double durationSec;

    public CompressedVideoFile(string path, int width, int height, double durationSec)
    {
        this.path = path;
        this.width = width;
        this.height = height;
        this.durationSec = durationSec;
    }

    /// <summary>
    /// Queries the file system on every access, so it throws if the file has already been deleted.
    /// </summary>
    public long Length => new FileInfo(path).Length;

    public int Width => width;

    public int Height => height;

    public double DurationSec => durationSec;

    /// <summary>
    /// Opens for asynchronous reads with an 81920-byte buffer, and other readers may open the file
    /// at the same time.
    /// </summary>
    public Stream OpenRead() =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);

    /// <summary>
    /// An IOException from the delete is swallowed, so disposal never fails and the file may stay
    /// on disk.
    /// </summary>
    public void Dispose()
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}

public interface IPickedFile
{
    long Length { get; }

    bool CanCompressVideo { get; }

    Task<Stream> OpenReadAsync(CancellationToken cancellationToken);

    Task<CompressedVideoFile> CompressVideoAsync(
        VideoCompressionTarget target,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}

public interface IPickedMedia
{
    IPickedFile? Find(string fileName, long size);
}
