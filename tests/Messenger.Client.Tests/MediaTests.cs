/*
 * Checks the message bubble for voice, photo and file messages, the voice recorder's reading of
 * the report JS returns on stop, and the chunked upload's resume after the server reports a
 * different offset. Each test builds its own collaborators and shares nothing with the others. The
 * bubble test uses a ticket cache over a handler that issues a ticket for the first requested id.
 * The recorder test uses an IJSRuntime that answers only the stop call. The upload test uses an
 * HttpClient whose handler plays a resumable upload server.
 */
using System.Net;
using System.Text.Json;
using Bunit;
using Messenger.Client.Shared.Chat;
using Messenger.Client.Shared.Components;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor.Services;

namespace Messenger.Client.Tests;

/// <summary>Voice messages, photos and files: the bubble's body by kind, the recorder's report, the upload.</summary>
public class MediaTests
{
    /// <summary>
    /// Every message here has size 2048 and a three-second duration, which the voice bubble shows
    /// as 0:03.
    /// </summary>
    private static MessageDto Message(string type, string? fileName = null, string? contentType = null) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, "", DateTimeOffset.UnixEpoch, type, fileName, 2048, null,
            contentType, Media: new MediaMetadataDto(DurationSec: 3));

    [Fact]
    public async Task A_bubble_plays_a_voice_message_by_its_ticket_shows_a_photo_and_downloads_a_file()
    {
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddMudServices();
        // Tickets are issued only for the first id in the request, with a relative media URL that
        // the cache's base address turns into an absolute one.
        var tickets = new MediaTicketCache(new HttpClient(new RouteHandler(request =>
        {
            var id = JsonSerializer.Deserialize<MediaTicketsRequest>(request.Content!.ReadAsStream(), JsonSerializerOptions.Web)!.MessageIds[0];
            return RouteHandler.Json(new MediaTicketsResponse([new(id, "t", $"/media/{id:N}?t=t", DateTimeOffset.UtcNow.AddMinutes(10))]));
        })) { BaseAddress = new Uri("http://api/") });
        // Playback is set up to succeed, so the voice click can finish.
        var play = context.JSInterop.Setup<bool>("tgAudio.play", _ => true);
        play.SetResult(true);
        // Each bubble is wrapped in a cascading ticket cache; the download callback is optional,
        // and a null one makes a click do nothing.
        IRenderedComponent<CascadingValue<MediaTicketCache>> Render(MessageDto message, Action<MessageDto>? download = null) =>
            context.Render<CascadingValue<MediaTicketCache>>(p => p.Add(c => c.Value, tickets)
                .AddChildContent<MessageBubble>(b => b.Add(x => x.Message, message)
                    .Add(x => x.OnDownload, m => download?.Invoke(m))));

        var voice = Message("Voice", "voice.webm", "audio/webm");
        var player = Render(voice);
        Assert.Equal("0:03", player.Find(".voice-time").TextContent);
        player.Find(".voice-btn").Click();
        // The third play argument must be the absolute ticket URL, which shows playback goes
        // through the ticket.
        player.WaitForAssertion(() => Assert.Equal($"http://api/media/{voice.Id:N}?t=t", play.Invocations.Single().Arguments[2]));

        // A quick click on the waveform: the release comes while the press still measures the track.
        var width = context.JSInterop.Setup<double>("tgMedia.elementWidth", _ => true);
        var wave = player.Find(".wave");
        var press = wave.PointerDownAsync(new() { OffsetX = 50, PointerId = 1 });
        var release = wave.PointerUpAsync(new() { PointerId = 1 });
        // Resolving the width only now lets the press finish after the release has already come
        // in.
        width.SetResult(200);
        await Task.WhenAll(press, release);
        // 0.75 is 50 of 200 pixels, a quarter, of the three-second track.
        player.WaitForAssertion(() => Assert.Equal(0.75, context.JSInterop.Invocations["tgAudio.seek"].Single().Arguments[1]));
        // The pointer is still released even though the release event arrived before the press had
        // finished.
        context.JSInterop.VerifyInvoke("tgMedia.releasePointer");

        var photo = Message("File", "cat.png", "image/png");
        var image = Render(photo);
        // The photo body uses the ticket URL with size=800 and mode=scale appended.
        image.WaitForAssertion(() => Assert.Equal($"http://api/media/{photo.Id:N}?t=t&size=800&mode=scale",
            image.Find(".media-image img").GetAttribute("src")));

        MessageDto? downloaded = null;
        var file = Message("File", "report.pdf", "application/pdf");
        var card = Render(file, m => downloaded = m);
        Assert.Contains("report.pdf", card.Find(".file-card").TextContent);
        await card.Find(".file-card").ClickAsync(new());
        // The file card hands the very same message instance to OnDownload.
        Assert.Same(file, downloaded);
    }

    /// <summary>
    /// Answers tgVoice.stopAndGet with the parsed JSON and returns default(TValue) for every other
    /// identifier.
    /// </summary>
    private sealed class StopReport(string json) : IJSRuntime
    {
        /// <summary>
        /// The overload without a token forwards to the one with a token.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => InvokeAsync<TValue>(identifier, default, args);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult(identifier == "tgVoice.stopAndGet" ? (TValue)(object)JsonDocument.Parse(json).RootElement : default!);
    }

    [Fact]
    public async Task Stopping_returns_null_for_a_null_report_and_counts_the_seconds_when_the_duration_is_not_a_number()
    {
        async Task<VoiceClip?> Stop(string report)
        {
            var recorder = new VoiceRecorder(new StopReport(report));
            Assert.True(await recorder.StartAsync());
            return await recorder.StopAsync();
        }

        // A JSON null report and a report with a null base64 both give no clip.
        Assert.Null(await Stop("null"));
        Assert.Null(await Stop("""{"base64":null,"mime":"audio/webm"}"""));
        var clip = await Stop("""{"base64":"AAEC","mime":"audio/ogg;codecs=opus","durationMs":null,"peaks":[0.1]}""");
        // "AAEC" is base64 for the bytes 0, 1 and 2.
        Assert.Equal([0, 1, 2], clip!.Bytes);
        // The codecs parameter is cut from the content type, the file name follows the ogg type,
        // and with durationMs null the clip still reports 1 second.
        Assert.Equal(("audio/ogg", "voice.ogg", 1), (clip.ContentType, clip.FileName, clip.Seconds));
    }

    [Fact]
    public async Task An_upload_goes_on_from_where_the_server_stands_and_ends_with_the_message()
    {
        var sent = Message("File", "a.bin", "application/octet-stream");
        var id = Guid.NewGuid();
        var chunks = new List<(string Offset, byte[] Body)>();
        var http = new HttpClient(new RouteHandler(request =>
        {
            // Starting the session reports 2 bytes already received, so the upload begins at
            // offset 2 rather than 0.
            if (request.Method == HttpMethod.Post) return RouteHandler.Json(new UploadSessionDto(id, 10, 4, 2, DateTimeOffset.MaxValue));
            var offset = request.Headers.GetValues(UploadHeaders.Offset).Single();
            chunks.Add((offset, request.Content!.ReadAsByteArrayAsync().Result));
            // The second chunk, at offset 6, is refused with 409 and an Offset of 4, so the client
            // must resend from 4.
            if (offset == "6" && chunks.Count == 2)
            {
                var conflict = new HttpResponseMessage(HttpStatusCode.Conflict);
                conflict.Headers.Add(UploadHeaders.Offset, "4");
                return conflict;
            }
            // Other chunks are acknowledged at offset plus body length, and the message is
            // returned only once all 10 bytes are in.
            var received = long.Parse(offset) + chunks[^1].Body.Length;
            return RouteHandler.Json(new UploadSessionDto(id, 10, 4, received, DateTimeOffset.MaxValue, received == 10 ? sent : null));
        })) { BaseAddress = new Uri("http://api/") };

        var message = await MediaUpload.SendAsync(http, Guid.NewGuid(), new StartUploadRequest(Guid.NewGuid(), "a.bin", "application/octet-stream", 10),
            [0, 1, 2, 3, 4, 5, 6, 7, 8, 9]);

        Assert.Equal(sent.Id, message.Id);
        // Trace with 4-byte chunks: bytes 2-5, then 6-9 refused, then 4-7 again, and finally the
        // 2-byte tail 8-9.
        Assert.Equal(["2:2345", "6:6789", "4:4567", "8:89"], chunks.Select(c => $"{c.Offset}:{string.Concat(c.Body)}"));
    }
}
