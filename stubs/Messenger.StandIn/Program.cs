// Stand-in for the messenger server, which can't be had here: one in-memory ASP.NET Core app that
// serves the published client and the API (REST, SignalR hubs, sign-in pages) on one origin.
// Every answer is computed from what clients sent; nothing survives a restart.
// Settings: the URL via ASPNETCORE_URLS / --urls; "Agreement:RequiredVersion" (default "1.1");
// "Auth:AccessTokenMinutes" (default 15).
using Messenger.StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddSingleton<Tokens>();
builder.Services.AddSingleton<Push>();
builder.Services.AddSingleton<MediaState>();
builder.Services.AddSingleton<CallBook>();
builder.Services.AddSignalR();
var app = builder.Build();

app.Use(Tokens.Authenticate);
app.MapAuth();
app.MapLegal();
app.MapChat();
app.MapLocation();
app.MapMedia();
app.MapTaxi();
app.MapHub<ChatHub>("/hubs/chat");
app.UseWebSockets();
app.MapRoom();
app.MapCalls();

// The published Blazor WebAssembly client, on the same origin as the API.
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.MapFallbackToFile("index.html");

app.Run();
