/*
 * Records for an agreement's required and accepted versions, and for accepting one.
 */
namespace Messenger.Contracts.Legal;

public sealed record AgreementStatusDto(
    string RequiredVersion,
    string? AcceptedVersion,
    bool   Accepted);

public sealed record AcceptAgreementRequest(string Version, string? Source);
