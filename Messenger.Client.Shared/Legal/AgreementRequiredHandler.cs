using System.Text.Json;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Legal;

/// <summary>
/// Outermost handler of the main HttpClient: a response that says the agreement is not accepted
/// raises the gate signal and is passed on unchanged. Sign-in and the agreement's own endpoints are
/// never gated, so the agreement screen cannot loop.
/// </summary>
public sealed class AgreementRequiredHandler(AgreementGateSignal signal) : DelegatingHandler
{
    private const string NotAccepted = "agreement_not_accepted";

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        var path = request.RequestUri?.AbsolutePath ?? "";
        if (response.IsSuccessStatusCode || path.StartsWith("/auth/") || path.StartsWith("/legal/")
            || response.Content.Headers.ContentType?.MediaType != "application/json")
            return response;
        // Read as a buffered copy, so the caller can still read the body after it was inspected here.
        var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        try
        {
            var error = JsonSerializer.Deserialize<AuthErrorResponse>(body, JsonSerializerOptions.Web);
            if (error?.Error == NotAccepted) signal.Raise(error.RequiredVersion);
        }
        catch (JsonException) { }
        return response;
    }
}
