namespace Messenger.Client.Shared.Legal;

/// <summary>
/// Raised when the server refuses a call because the user has not accepted the agreement edition
/// it requires; the layout listens and opens the agreement screen.
/// </summary>
public sealed class AgreementGateSignal
{
    public event Action? Required;

    public string? RequiredVersion { get; private set; }

    public void Raise(string? requiredVersion)
    {
        RequiredVersion = requiredVersion;
        Required?.Invoke();
    }
}
