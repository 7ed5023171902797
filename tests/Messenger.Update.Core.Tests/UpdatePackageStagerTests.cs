/*
 * Tests for the update stager build a real zip in a per-test temporary folder and pass it to the
 * stager with a manifest of its version, byte length and SHA-256 hash, staging into a folder named
 * after the version. The tests then check the returned entry names and the files on disk. They
 * also check that a tampered, unsafe or oversized package, or a version name containing a
 * separator, throws and leaves no staged folder behind.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Messenger.Update.Core;
namespace Messenger.Update.Core.Tests;
public sealed class UpdatePackageStagerTests:IDisposable
{
  /// <summary>
  /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
  /// deletes it recursively.
  /// </summary>
  private readonly string temp=Directory.CreateTempSubdirectory("update-stager-").FullName;
  private string Package=>Path.Combine(temp,"package.zip");
  private string Root=>Path.Combine(temp,"staging");
  private string Target=>Path.Combine(Root,"1.2.0");
  public void Dispose()=>Directory.Delete(temp,true);

  // Every entry holds its own name as UTF-8 text.
  private VerifiedUpdateManifest WritePackage(params string[] names)
  {
    using var buffer=new MemoryStream();
    // leaveOpen is true so the buffer stays readable after the archive is disposed; disposing
    // first writes the central directory before the bytes are copied.
    using(var zip=new ZipArchive(buffer,ZipArchiveMode.Create,true))
      foreach(string name in names)
      {
        using var writer=new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(name);
      }
    File.WriteAllBytes(Package,buffer.ToArray());
    // Length and hash describe exactly the bytes on disk, so any later edit to the file makes them
    // disagree.
    return new(new Version(1,2,0),buffer.Length,SHA256.HashData(buffer.ToArray()));
  }
  private Task<IReadOnlyList<string>> StageAsync(VerifiedUpdateManifest manifest,
    UpdateExtractionLimits? limits=null,string version="1.2.0")=>
    UpdatePackageStager.ExtractVerifiedPackageAsync(Package,manifest,Root,version,limits);

  [Fact]
  public async Task MatchingPackageIsExtractedIntoItsVersionFolder()
  {
    var files=await StageAsync(WritePackage("app.dll","lib/core.dll"));
    Assert.Equal(["app.dll","lib/core.dll"],files);
    Assert.Equal("lib/core.dll",File.ReadAllText(Path.Combine(Target,"lib","core.dll")));
  }

  [Fact]
  public async Task OneChangedByteIsRefusedBeforeAnythingIsWritten()
  {
    var manifest=WritePackage("app.dll");
    byte[] bytes=File.ReadAllBytes(Package);
    // The first byte of the entry's data, after the 30-byte local header, its name and extra
    // field. Without the hash check this would fail only during extraction, after the root exists.
    bytes[30+BitConverter.ToUInt16(bytes,26)+BitConverter.ToUInt16(bytes,28)]^=1;
    File.WriteAllBytes(Package,bytes);
    await Assert.ThrowsAsync<InvalidDataException>(()=>StageAsync(manifest));
    // Checking Root, not just Target, shows that the refusal came before any directory was
    // created.
    Assert.False(Directory.Exists(Root));
  }

  /// <summary>
  /// The cases are a "../" entry, three entries against a limit of two, and "big.dll", whose 7
  /// bytes of text exceed a 5-byte entry limit.
  /// </summary>
  [Theory]
  [InlineData(new[]{"app.dll","../evil.dll"},100,1000,100)]
  [InlineData(new[]{"a.dll","b.dll","c.dll"},2,1000,100)]
  [InlineData(new[]{"big.dll"},100,1000,5)]
  public async Task UnsafeOrOversizedArchiveIsRefusedAndLeavesNoFolder(string[] names,
    int maximumEntries,long maximumExpandedBytes,long maximumEntryBytes)
  {
    var manifest=WritePackage(names);
    await Assert.ThrowsAsync<InvalidDataException>(()=>StageAsync(manifest,
      new(maximumEntries,maximumExpandedBytes,maximumEntryBytes)));
    Assert.False(Directory.Exists(Target));
    // "../evil.dll" resolved from Target would land directly in Root.
    Assert.False(File.Exists(Path.Combine(Root,"evil.dll")));
  }

  [Fact]
  public async Task StagingTheSameVersionTwiceKeepsTheFolder()
  {
    var manifest=WritePackage("app.dll","lib/core.dll");
    await StageAsync(manifest);
    // An extra empty folder is tolerated, and it survives only if the folder is kept.
    string marker=Directory.CreateDirectory(Path.Combine(Target,"kept")).FullName;
    var files=await StageAsync(manifest);
    Assert.Equal(["app.dll","lib/core.dll"],files);
    Assert.True(Directory.Exists(marker));
    Assert.Equal("app.dll",File.ReadAllText(Path.Combine(Target,"app.dll")));
  }

  [Theory]
  [InlineData("1.2/0")]
  [InlineData("1.2\\0")]
  [InlineData("../1.2.0")]
  public async Task VersionFolderNameWithASeparatorIsRefused(string version)
  {
    var manifest=WritePackage("app.dll");
    var error=await Assert.ThrowsAsync<ArgumentException>(()=>StageAsync(manifest,version:version));
    Assert.Equal("versionDirectoryName",error.ParamName);
    // Only the package remains in the temporary folder, so the refusal created no staging folder
    // at all.
    Assert.Equal(["package.zip"],Directory.EnumerateFileSystemEntries(temp).Select(Path.GetFileName));
  }
}
