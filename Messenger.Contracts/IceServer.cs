/*
 * Holds one server address string with an optional username and credential.
 */
namespace Messenger.Contracts.Calls;

public class IceServer
{
    /// <summary>
    /// Starts as an empty string, unlike the two nullable fields below.
    /// </summary>
    public string Urls { get; set; } = "";
    public string? Username { get; set; }
    public string? Credential { get; set; }
}
