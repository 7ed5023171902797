/*
 * Configures and starts the browser client: it mounts the root components, settles the API base
 * address, registers services and then builds and runs the host. Capabilities the browser has get
 * Browser* implementations. Features this shell lacks, such as passkey and Telegram launchers, app
 * updates, background connection, push and the driver shift runtime, get Unsupported* ones. Every
 * registration must come before Build, which fixes the service collection.
 */
using Messenger.Client.Core;
using Messenger.Client.Shared;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Services;
using Messenger.Client.Web;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using MudBlazor.Services;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// Api:BaseUrl empty means the API lives on the origin that serves this client, so the refresh
// cookie and the root-relative paths agree. Home reads the same setting.
if (string.IsNullOrEmpty(builder.Configuration["Api:BaseUrl"]))
    builder.Configuration["Api:BaseUrl"] = new Uri(builder.HostEnvironment.BaseAddress).GetLeftPart(UriPartial.Authority);
// By this point Api:BaseUrl has a value, so the null-forgiving read cannot fail. A client served
// under a subpath gets only the scheme, host and port of its origin.
var apiBase = new Uri(builder.Configuration["Api:BaseUrl"]!);

builder.Services.AddMudServices();
builder.Services.AddAuthorizationCore();
builder.Services.AddMessengerClient(apiBase, apiBase, () => new HttpClientHandler());
builder.Services.AddSingleton<IAuthEndpointProvider>(new AuthEndpointProvider("/auth"));
builder.Services.AddScoped<BrowserTokenStore>();
// ITokenStore and IAccessTokenAccessor both resolve to the one scoped BrowserTokenStore, so a
// token written through one interface is read through the other. Registering either interface with
// its own implementation type would create a separate instance.
builder.Services.AddScoped<ITokenStore>(sp => sp.GetRequiredService<BrowserTokenStore>());
builder.Services.AddScoped<IAccessTokenAccessor>(sp => sp.GetRequiredService<BrowserTokenStore>());
builder.Services.AddScoped<IExternalUriLauncher, BrowserExternalUriLauncher>();
builder.Services.AddScoped<IAttachmentSaver, BrowserAttachmentSaver>();
builder.Services.AddScoped<IPasskeyAuthLauncher, UnsupportedPasskeyAuthLauncher>();
builder.Services.AddScoped<ITelegramAuthLauncher, UnsupportedTelegramAuthLauncher>();
builder.Services.AddScoped<IAppUpdateService, UnsupportedAppUpdateService>();
builder.Services.AddScoped<IBackgroundConnection, UnsupportedBackgroundConnection>();
builder.Services.AddScoped<IStartupLocationShare, UnsupportedStartupLocationShare>();
builder.Services.AddScoped<IChatLocationService, BrowserChatLocationService>();
builder.Services.AddScoped<ILiveLocationRuntime, UnsupportedLiveLocationRuntime>();
builder.Services.AddScoped<ICallDeviceControls, UnsupportedCallDeviceControls>();
builder.Services.AddSingleton<ICallCapability>(new CallCapability(true));
builder.Services.AddScoped<ISystemNotificationService, SystemNotificationService>();
builder.Services.AddScoped<IAppBadgeService, BrowserAppBadgeService>();
builder.Services.AddScoped<ISystemBars, NoSystemBars>();
// Chats: the offline cache is one per app (ReadMarkerCache is a singleton over it).
builder.Services.AddSingleton<IClientCache, BrowserClientCache>();
builder.Services.AddScoped<IPushNotificationRegistration, UnsupportedPushNotificationRegistration>();
builder.Services.AddScoped<IManagedDeviceCapability, UnsupportedManagedDeviceCapability>();
builder.Services.AddScoped<IDriverShiftRuntime, UnsupportedDriverShiftRuntime>();
builder.Services.AddScoped<ISignOutParticipant, Messenger.Client.Shared.Taxi.DriverShiftSignOut>();

// Services registered after this line would not reach the running host.
await builder.Build().RunAsync();
