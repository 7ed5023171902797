using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace Messenger.Client.Shared.Auth;

/// <summary>Reads a JWT's payload. The client only reads it; the server checks the signature.</summary>
public static class Jwt
{
    /// <summary>The payload object, or null when the token is not a readable JWT.</summary>
    public static JsonElement? ReadPayload(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2) return null;
        var part = parts[1].Replace('-', '+').Replace('_', '/');
        part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
        try
        {
            using var doc = JsonDocument.Parse(Convert.FromBase64String(part));
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>One claim per payload value; arrays give one claim per item.</summary>
    public static IEnumerable<Claim> Claims(JsonElement payload)
    {
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in property.Value.EnumerateArray())
                    yield return new Claim(property.Name, item.ToString());
            }
            else
            {
                yield return new Claim(property.Name, property.Value.ToString());
            }
        }
    }
}
