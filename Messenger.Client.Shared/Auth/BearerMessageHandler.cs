/*
 * Adds a bearer Authorization header to each HTTP request passing through this handler, fetching
 * the token per request before forwarding it to the inner handler.
 */
using System.Net.Http.Headers;
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Auth;

public class BearerMessageHandler : DelegatingHandler
{
	private IAccessTokenAccessor _accessTokenAccessor;

	public BearerMessageHandler(IAccessTokenAccessor tokens)
		=> _accessTokenAccessor = tokens;

	protected override async Task<HttpResponseMessage> SendAsync(
		HttpRequestMessage request,
		CancellationToken cancellationToken)
	{
		var token = await _accessTokenAccessor.GetAccessTokenAsync();

		// A null or empty token forwards the request unchanged.
		if (!string.IsNullOrEmpty(token))
		{
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		}

		return await base.SendAsync(request, cancellationToken);
	}
}
