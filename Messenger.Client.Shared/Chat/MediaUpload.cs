using System.Net;
using System.Net.Http.Headers;

namespace Messenger.Client.Shared.Chat;

/// <summary>
/// Sends a file to a conversation through the resumable upload: the session first, then the bytes
/// in chunks, each at its Upload-Offset. Starting again with the same ClientMessageId resumes
/// where the server stands. The answer to the last chunk carries the created message.
/// </summary>
public static class MediaUpload
{
    public static async Task<MessageDto> SendAsync(HttpClient http, Guid conversationId, StartUploadRequest request,
        byte[] bytes, CancellationToken ct = default)
    {
        using var started = await http.PostAsJsonAsync($"conversations/{conversationId}/uploads", request, ct);
        started.EnsureSuccessStatusCode();
        var session = (await started.Content.ReadFromJsonAsync<UploadSessionDto>(ct))!;
        var offset = session.ReceivedBytes;
        while (session.Message is null)
        {
            using var chunk = new HttpRequestMessage(HttpMethod.Patch, $"uploads/{session.UploadId}")
            {
                Content = new ByteArrayContent(bytes, (int)offset, (int)Math.Min(session.ChunkBytes, bytes.Length - offset)),
            };
            chunk.Headers.Add(UploadHeaders.Offset, offset.ToString());
            chunk.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
            using var response = await http.SendAsync(chunk, ct);
            // The server stands elsewhere (a chunk was lost or repeated): go on from its offset.
            if (response.StatusCode == HttpStatusCode.Conflict
                && response.Headers.TryGetValues(UploadHeaders.Offset, out var at) && long.TryParse(at.First(), out var from))
            {
                offset = from;
                continue;
            }
            response.EnsureSuccessStatusCode();
            session = (await response.Content.ReadFromJsonAsync<UploadSessionDto>(ct))!;
            offset = session.ReceivedBytes;
        }
        return session.Message;
    }
}
