using System.Net;
using System.Text;
using System.Text.Json;
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor.Services;

namespace Messenger.Client.Tests;

/// <summary>Answers HTTP requests from a function, recording each request path.</summary>
public sealed class RouteHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Paths { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Paths.Add(request.RequestUri!.AbsolutePath);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8,
                "application/json")
        };
}

/// <summary>A JS runtime with only localStorage, kept in a dictionary.</summary>
public sealed class LocalStorageJs : IJSRuntime
{
    public Dictionary<string, string> Items { get; } = [];

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
        InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        var key = (string)args![0]!;
        object? result = null;
        switch (identifier)
        {
            case "localStorage.getItem": result = Items.GetValueOrDefault(key); break;
            case "localStorage.setItem": Items[key] = (string)args[1]!; break;
            case "localStorage.removeItem": Items.Remove(key); break;
            default: throw new InvalidOperationException(identifier);
        }
        return ValueTask.FromResult((TValue)result!);
    }
}

public static class Tokens
{
    /// <summary>An unsigned JWT with this payload; the client only reads payloads.</summary>
    public static string Jwt(object payload) =>
        "e30." + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_') + ".sig";
}

/// <summary>A signed-out client: no access token.</summary>
public sealed class NoToken : IAccessTokenAccessor
{
    public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(null);
}

public static class Poll
{
    /// <summary>Waits for what renders nothing (what a hub hears, a cache write), then asserts it.</summary>
    public static async Task Eventually(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}

public static class BunitSettings
{
    /// <summary>Rendering waits get room for a loaded machine (CI builds beside the tests).</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void Init() => Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
}

public static class ChatViewServices
{
    /// <summary>What an open ChatView needs, joined as the host joins it, over an API at http://api/ answered by a function.</summary>
    public static void AddChatView(this IServiceCollection services, Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var api = new Uri("http://api/");
        services.AddMudServices();
        services.AddMessengerClient(api, api, () => new RouteHandler(answer));
        services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
        services.AddScoped<IAccessTokenAccessor, BrowserTokenStore>();
        services.AddSingleton<IClientCache, BrowserClientCache>();
        services.AddScoped<IChatLocationService, BrowserChatLocationService>();
        services.AddScoped<ILiveLocationRuntime, UnsupportedLiveLocationRuntime>();
        services.AddScoped<IAttachmentSaver, BrowserAttachmentSaver>();
    }
}
