/*
 * Keeps each conversation's three read markers in the client cache and merges new values so that
 * no marker ever decreases. The semaphore runs one merge at a time, so one merge's read-then-write
 * cannot interleave with another's.
 */
using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>Local cache of read markers; a merge only ever moves markers forward.</summary>
public sealed class ReadMarkerCache(IClientCache cache)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<ReadMarkersDto?> GetAsync(Guid conversationId) => cache.GetReadMarkersAsync(conversationId);

    public async Task MergeAsync(
        Guid conversationId,
        long? receiptSeq = null,
        long? fullyReadSeq = null,
        long? othersReadUpTo = null)
    {
        await _gate.WaitAsync();
        try
        {
            ReadMarkersDto? current = await cache.GetReadMarkersAsync(conversationId);
            // Null arguments and a missing entry count as 0, and each field takes the larger
            // value. For example, cached (5, 3, 7) merged with receiptSeq 4 and fullyReadSeq 9
            // gives (5, 9, 7).
            var next = new ReadMarkersDto(
                Math.Max(current?.ReadReceiptSeq ?? 0, receiptSeq ?? 0),
                Math.Max(current?.FullyReadSeq ?? 0, fullyReadSeq ?? 0),
                Math.Max(current?.OthersReadUpTo ?? 0, othersReadUpTo ?? 0));
            if (next != current)
            {
                await cache.SaveReadMarkersAsync(conversationId, next);
            }
        }
        catch
        {
            // Cached marker extension never gates live timeline delivery.
        }
        finally
        {
            // Releasing in finally keeps a failed read or write from holding the gate and blocking
            // every later merge.
            _gate.Release();
        }
    }
}
