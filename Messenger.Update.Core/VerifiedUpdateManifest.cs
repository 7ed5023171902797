namespace Messenger.Update.Core;
// The package must match PackageSize and the SHA-256 in PackageSha256 (32 bytes). Version is the
// version a StagedUpdate names.
public sealed record VerifiedUpdateManifest(
  Version Version,long PackageSize,byte[] PackageSha256);
