/*
 * Captures an AOT profile of a run as raw bytes; the no-op implementation reports no support and
 * yields null.
 */
namespace Messenger.Client.Core
{
    /// <summary>Снимок AOT-профиля прогона.</summary>
    public interface IAotProfileCapture
    {
        bool IsSupported { get; }

        System.Threading.Tasks.Task<byte[]?> CaptureAsync(System.Threading.CancellationToken cancellationToken);
    }

    public sealed class NoAotProfileCapture : IAotProfileCapture
    {
        public bool IsSupported => false;
        /// <summary>
        /// Completes at once with null and ignores the cancellation token.
        /// </summary>
        public System.Threading.Tasks.Task<byte[]?> CaptureAsync(System.Threading.CancellationToken cancellationToken) => System.Threading.Tasks.Task.FromResult<byte[]?>(null);
    }
}
