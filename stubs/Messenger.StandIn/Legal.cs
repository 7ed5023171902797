// Part of the messenger stand-in server. Replaces the real server's user-agreement service
// (status, acceptance; the gate itself is Access.RequireUser) and its download files, which
// here are placeholders. POST /stand-in/agreement changes the required edition at run time;
// DELETE /stand-in/agreement/{phone} forgets a user's consent, as for an account that predates it.
using System.Text;
using Messenger.Contracts.Legal;

namespace Messenger.StandIn;

/// <summary>Stand-in test route body: the agreement edition to require from now on.</summary>
public sealed record RequiredAgreementRequest(string Version);

public static class Legal
{
    public static void MapLegal(this WebApplication app)
    {
        var legal = app.MapGroup("/legal/agreement").RequireUser(agreementGate: false);
        legal.MapGet("/status", (HttpContext context, Store store) =>
        {
            lock (store.Gate)
            {
                var accepted = store.Users[context.UserId()].AgreementVersion;
                return new AgreementStatusDto(store.RequiredVersion, accepted, accepted == store.RequiredVersion);
            }
        });
        legal.MapPost("/accept", (AcceptAgreementRequest request, HttpContext context, Store store) =>
        {
            lock (store.Gate)
            {
                if (request.Version != store.RequiredVersion) return Results.Conflict();
                store.Users[context.UserId()].AgreementVersion = request.Version;
                return Results.NoContent();
            }
        });

        app.MapPost("/stand-in/agreement", (RequiredAgreementRequest request, Store store) =>
        {
            lock (store.Gate) store.RequiredVersion = request.Version;
            return Results.NoContent();
        });
        app.MapDelete("/stand-in/agreement/{phone}", (string phone, Store store) =>
        {
            lock (store.Gate)
            {
                var user = store.FindByPhone(phone);
                if (user is null) return Results.NotFound();
                user.AgreementVersion = null;
                return Results.NoContent();
            }
        });

        app.MapGet("/downloads/{file}", (string file) => file is "messenger.apk" or "messenger-setup.exe"
            ? Results.File(Encoding.UTF8.GetBytes($"Placeholder for {file}: the stand-in server has no app builds.\n"),
                "application/octet-stream", file)
            : Results.NotFound());
    }
}
