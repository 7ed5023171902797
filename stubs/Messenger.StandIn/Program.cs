// Stand-in for the messenger server, which can't be had here: one in-memory ASP.NET Core app that
// serves the published client and the API (REST, SignalR hubs, sign-in pages) on one origin.
// Every answer is computed from what clients sent; nothing survives a restart.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.Run();
