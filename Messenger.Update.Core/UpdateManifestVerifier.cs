using System.Security.Cryptography;
namespace Messenger.Update.Core;
public static class UpdateManifestVerifier
{
  // Reads the package from its current position to its end and leaves the stream open, so the
  // caller can rewind and reuse it.
  public static async Task VerifyPackageStreamAsync(Stream package,VerifiedUpdateManifest manifest,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(package);ArgumentNullException.ThrowIfNull(manifest);
    using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    byte[] buffer=new byte[128*1024];long length=0;int read;
    while((read=await package.ReadAsync(buffer,cancellationToken).ConfigureAwait(false))>0)
    {
      length+=read;hash.AppendData(buffer,0,read);
    }
    if(length!=manifest.PackageSize||
      !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),manifest.PackageSha256))
      throw new InvalidDataException("Update package does not match the signed manifest.");
  }
}
