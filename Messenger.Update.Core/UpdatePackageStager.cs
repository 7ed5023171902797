/*
 * Extracts a signed update zip into a per-version folder under a staging root.
 * ExtractVerifiedPackageAsync opens the package with no sharing and passes it to
 * UpdateManifestVerifier. It then rewinds the stream and has InspectArchive check every entry's
 * name, attributes, size and path conflicts before touching the disk. An existing target folder is
 * reused only if its files match the archive by SHA-256. Otherwise each file is written through
 * CopyBoundedAsync, which enforces the declared length and CRC-32, and a failed extraction deletes
 * the target folder. The CRC table is the only shared state.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
namespace Messenger.Update.Core;
public static class UpdatePackageStager
{
  /// <summary>
  /// Built once when the type initializes and only read afterwards, by CopyBoundedAsync.
  /// </summary>
  private static readonly uint[] Crc32Table = BuildCrc32Table();
  /// <summary>
  /// Returns '/'-separated relative paths of files only, with directory entries left out. A fresh
  /// extraction lists them in archive order; a reused folder lists them in ordinal order.
  /// </summary>
  public static async Task<IReadOnlyList<string>> ExtractVerifiedPackageAsync(
    string packagePath,VerifiedUpdateManifest manifest,string stagingRoot,
    string versionDirectoryName,UpdateExtractionLimits? limits=null,
    CancellationToken cancellationToken=default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
    ArgumentException.ThrowIfNullOrWhiteSpace(versionDirectoryName);
    ArgumentNullException.ThrowIfNull(manifest);
    // The default limits are 25,000 entries and byte caps of 8 GiB and 2 GiB. They go through
    // ValidateLimits exactly like caller-supplied limits.
    limits??=new(25000,8L*1024*1024*1024,2L*1024*1024*1024);
    ValidateLimits(limits);ValidateVersionDirectoryName(versionDirectoryName);
    string root=Path.GetFullPath(stagingRoot);
    // versionDirectoryName has already been checked to be one safe segment, and EnsureContained
    // confirms the combined full path still sits under root.
    string target=Path.GetFullPath(Path.Combine(root,versionDirectoryName));
    // The check walks only the parts of the path that already exist, so it is repeated after the
    // root is created.
    EnsureContained(root,target);EnsureNoExistingReparsePoint(root);
    // FileShare.None keeps other openers out while the same open stream is first verified and then
    // extracted.
    await using var package=new FileStream(packagePath,FileMode.Open,FileAccess.Read,
      FileShare.None,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
    await UpdateManifestVerifier.VerifyPackageStreamAsync(package,manifest,cancellationToken)
      .ConfigureAwait(false);
    package.Position=0;
    // leaveOpen is true so that disposing the archive leaves the package stream to its own await
    // using.
    using var archive=new ZipArchive(package,ZipArchiveMode.Read,true,Encoding.UTF8);
    // All archive validation finishes here, before any directory is created or file written.
    var entries=InspectArchive(archive,limits);
    // An existing folder is treated as a previous staging run and is accepted only if it matches
    // the archive; it is never overwritten.
    if(Directory.Exists(target))
      return await VerifyExistingStagingDirectoryAsync(target,entries,cancellationToken)
        .ConfigureAwait(false);
    if(File.Exists(target))throw new IOException("Update staging path is not a directory.");
    // Creating root may add directories that did not exist during the first check, so the reparse
    // walk runs again.
    Directory.CreateDirectory(root);EnsureNoExistingReparsePoint(root);
    Directory.CreateDirectory(target);
    var extractedFiles=new List<string>(entries.Count);
    try
    {
      foreach(var entry in entries)
      {
        cancellationToken.ThrowIfCancellationRequested();
        string destination=Path.GetFullPath(Path.Combine(
          target,entry.RelativePath.Replace('/',Path.DirectorySeparatorChar)));
        EnsureContained(target,destination);
        if(entry.IsDirectory){Directory.CreateDirectory(destination);continue;}
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // CreateNew throws if the file already exists, so no entry can overwrite an earlier one.
        await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,
          FileShare.None,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
        await using var input=entry.Entry.Open();
        // The central directory's length and CRC-32 bound and check the decompressed bytes. Extra
        // data fails inside the copy, and short data fails on the next line.
        long copied=await CopyBoundedAsync(input,output,entry.Entry.Length,
          entry.Entry.Crc32,cancellationToken).ConfigureAwait(false);
        if(copied!=entry.Entry.Length)
          throw new InvalidDataException("Update archive entry length changed during extraction.");
        extractedFiles.Add(Path.GetRelativePath(target,destination).Replace('\\','/'));
      }
      return extractedFiles;
    }
    catch
    {
      // Only the version folder is removed; the shared root and any earlier versions stay.
      TryDeleteStagingDirectory(root,target);
      throw;
    }
  }
  private sealed record InspectedEntry(ZipArchiveEntry Entry,string RelativePath,bool IsDirectory);
  /// <summary>
  /// The sets compare case-insensitively, so names differing only in case collide as they would on
  /// Windows. files holds file paths, directories holds explicit and implied parent folders, and
  /// occupied holds explicit directory entries to catch duplicates.
  /// </summary>
  private static List<InspectedEntry> InspectArchive(ZipArchive archive,UpdateExtractionLimits limits)
  {
    if(archive.Entries.Count<=0||archive.Entries.Count>limits.MaximumEntries)
      throw new InvalidDataException("Update archive entry count is outside the allowed range.");
    var result=new List<InspectedEntry>(archive.Entries.Count);
    var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var occupied=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Sums only file lengths. checked turns overflow into an OverflowException instead of a
    // wrapped total.
    long expanded=0;
    foreach(var entry in archive.Entries)
    {
      var(name,isDirectory)=ValidateEntryName(entry.FullName);
      ValidateEntryAttributes(entry,isDirectory);
      if(isDirectory&&entry.Length!=0)
        throw new InvalidDataException("Update archive directory entry contains file data.");
      string normalized=name.TrimEnd('/');
      if(normalized.Length==0)
        throw new InvalidDataException("Update archive contains an empty path.");
      if(isDirectory)
      {
        if(files.Contains(normalized)||!occupied.Add(normalized))
          throw new InvalidDataException("Update archive contains a duplicate or conflicting path.");
        directories.Add(normalized);
      }
      else
      {
        if(directories.Contains(normalized)||!files.Add(normalized))
          throw new InvalidDataException("Update archive contains a duplicate or conflicting path.");
        if(entry.Length<0||entry.Length>limits.MaximumEntryBytes)
          throw new InvalidDataException("Update archive file is larger than the allowed limit.");
        expanded=checked(expanded+entry.Length);
        if(expanded>limits.MaximumExpandedBytes)
          throw new InvalidDataException("Update archive expands beyond the allowed total size.");
      }
      // Example: "a/b/c.txt" registers "a" and "a/b" as implied directories. A file "a/b" fails
      // whether it comes before this entry (the parent check) or after it (directories.Contains).
      var segments=normalized.Split('/');
      for(int index=1;index<segments.Length;index++)
      {
        string parent=string.Join('/',segments,0,index);
        if(files.Contains(parent))
          throw new InvalidDataException("Update archive file conflicts with a parent directory.");
        directories.Add(parent);
      }
      result.Add(new(entry,name,isDirectory));
    }
    return result;
  }
  /// <summary>
  /// Example: "bin\\tools\\" is a directory that splits into ["bin","tools",""], so visibleCount is
  /// 2 and the result is "bin/tools". In "a//b" the empty middle segment fails
  /// IsSafeWindowsSegment.
  /// </summary>
  private static(string Path,bool IsDirectory)ValidateEntryName(string name)
  {
    if(string.IsNullOrWhiteSpace(name)||name.Length>1024||name.StartsWith('/')||
      name.StartsWith('\\')||name.Contains(':')||name.Any(char.IsControl))
      throw new InvalidDataException("Update archive contains an invalid path.");
    bool isDirectory=name.EndsWith('/')||name.EndsWith('\\');
    string normalized=name.Replace('\\','/');
    string[] segments=normalized.Split('/');
    int visibleCount=isDirectory?segments.Length-1:segments.Length;
    if(visibleCount<=0)throw new InvalidDataException("Update archive contains an empty path.");
    for(int index=0;index<visibleCount;index++)
      if(!IsSafeWindowsSegment(segments[index]))
        throw new InvalidDataException("Update archive contains a path traversal or invalid Windows path.");
    return(string.Join('/',segments.Take(visibleCount)),isDirectory);
  }
  private static void ValidateEntryAttributes(ZipArchiveEntry entry,bool isDirectory)
  {
    // The low 16 bits hold Windows attributes, where 0x400 marks a reparse point. The high 16 bits
    // hold a Unix mode, whose 0xf000 type field allows only none, regular file (0x8000) or
    // directory (0x4000); symlinks (0xa000) are rejected.
    const int ReparsePoint=0x400;
    if((entry.ExternalAttributes&ReparsePoint&0xffff)!=0)
      throw new InvalidDataException("Update archive contains a reparse point.");
    int posixType=(entry.ExternalAttributes>>16)&0xf000;
    if(posixType!=0&&posixType!=0x8000&&posixType!=0x4000)
      throw new InvalidDataException("Update archive contains a non-regular file.");
    if(isDirectory&&posixType==0x8000)
      throw new InvalidDataException("Update archive directory metadata conflicts with a regular file.");
    if(!isDirectory&&posixType==0x4000)
      throw new InvalidDataException("Update archive file metadata conflicts with a directory.");
  }
  private static bool IsReservedWindowsName(string segment)
  {
    // Only the part before the first dot counts, with trailing spaces and dots trimmed. So
    // "nul.txt" and "CON .log" are reserved, while "console" is not.
    string baseName=segment.Split('.')[0].TrimEnd(' ','.');
    bool reserved=baseName.Equals("CON",StringComparison.OrdinalIgnoreCase)||
      baseName.Equals("PRN",StringComparison.OrdinalIgnoreCase)||
      baseName.Equals("AUX",StringComparison.OrdinalIgnoreCase)||
      baseName.Equals("NUL",StringComparison.OrdinalIgnoreCase);
    if(!reserved&&baseName.Length==4)
    {
      // Besides digits 1 to 9, the superscript digits one, two and three also count, so "COM²" is
      // reserved too.
      reserved=(baseName.StartsWith("COM",StringComparison.OrdinalIgnoreCase)||
        baseName.StartsWith("LPT",StringComparison.OrdinalIgnoreCase))&&
        baseName[3] is>='1'and<='9' or'\u00b2'or'\u00b3'or'\u00b9';
    }
    return reserved;
  }
  private static async Task<long> CopyBoundedAsync(Stream input,Stream output,long declaredLength,
    uint expectedCrc32,CancellationToken cancellationToken)
  {
    // Standard reflected CRC-32: the register starts at all ones and is inverted at the end before
    // the comparison.
    byte[] buffer=new byte[128*1024];long copied=0;uint crc=uint.MaxValue;
    while(true)
    {
      int read=await input.ReadAsync(buffer,cancellationToken).ConfigureAwait(false);
      if(read==0)
      {
        // The check runs after the whole entry is written. A mismatch propagates to the caller's
        // catch, which deletes the staging folder.
        if(~crc!=expectedCrc32)
          throw new InvalidDataException("Update archive entry CRC-32 does not match its central directory.");
        return copied;
      }
      copied=checked(copied+read);
      // Checked before the chunk is written, so at most declaredLength bytes ever reach the
      // output.
      if(copied>declaredLength)
        throw new InvalidDataException("Update archive entry exceeds its declared length.");
      for(int index=0;index<read;index++)
        crc=Crc32Table[(int)((crc^buffer[index])&0xff)]^(crc>>8);
      await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken).ConfigureAwait(false);
    }
  }
  private static uint[] BuildCrc32Table()
  {
    uint[] table=new uint[256];
    for(uint index=0;index<table.Length;index++)
    {
      uint value=index;
      for(int bit=0;bit<8;bit++)
        value=(value&1)!=0?0xedb88320^(value>>1):value>>1;
      table[index]=value;
    }
    return table;
  }
  /// <summary>
  /// Only files are compared; the set of directories is not checked. Each matching file is read in
  /// full from disk and from the archive.
  /// </summary>
  private static async Task<IReadOnlyList<string>> VerifyExistingStagingDirectoryAsync(
    string target,IReadOnlyList<InspectedEntry> entries,CancellationToken cancellationToken)
  {
    EnsureNoReparsePointsRecursively(target);
    var expectedFiles=entries.Where(entry=>!entry.IsDirectory)
      .ToDictionary(entry=>entry.RelativePath,entry=>entry,StringComparer.OrdinalIgnoreCase);
    string[] actualFiles=Directory.EnumerateFiles(target,"*",SearchOption.AllDirectories)
      .Select(path=>Path.GetRelativePath(target,path).Replace('\\','/')).ToArray();
    var actualSet=new HashSet<string>(actualFiles,StringComparer.OrdinalIgnoreCase);
    // actualSet shrinks below actualFiles when two files on a case-sensitive file system differ
    // only in case, so that case is rejected too.
    if(actualSet.Count!=actualFiles.Length||actualSet.Count!=expectedFiles.Count||
      expectedFiles.Keys.Any(path=>!actualSet.Contains(path)))
      throw new InvalidDataException("Existing update staging directory does not match the signed package.");
    foreach(var(path,entry) in expectedFiles)
    {
      cancellationToken.ThrowIfCancellationRequested();
      string filePath=Path.Combine(target,path.Replace('/',Path.DirectorySeparatorChar));
      var info=new FileInfo(filePath);
      // The length comparison is cheap and runs before any file is hashed.
      if((info.Attributes&FileAttributes.ReparsePoint)!=0||info.Length!=entry.Entry.Length)
        throw new InvalidDataException("Existing update staging file does not match the signed package.");
      await using var staged=new FileStream(filePath,FileMode.Open,FileAccess.Read,
        FileShare.Read,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
      await using var packaged=entry.Entry.Open();
      byte[] stagedHash=await SHA256.HashDataAsync(staged,cancellationToken).ConfigureAwait(false);
      byte[] packagedHash=await SHA256.HashDataAsync(packaged,cancellationToken).ConfigureAwait(false);
      if(!CryptographicOperations.FixedTimeEquals(stagedHash,packagedHash))
        throw new InvalidDataException("Existing update staging file does not match the signed package.");
    }
    // Ordinal sorting gives the same order whatever the culture or enumeration order.
    return expectedFiles.Keys.Order(StringComparer.Ordinal).ToArray();
  }
  private static void ValidateLimits(UpdateExtractionLimits limits)
  {
    // Caps: entries at most 100,000, total bytes at most 32 GiB, one entry at most 8 GiB. A single
    // entry may not exceed the total budget.
    if(limits.MaximumEntries<=0||limits.MaximumEntries>100000||limits.MaximumExpandedBytes<=0||
      limits.MaximumExpandedBytes>32L*1024*1024*1024||limits.MaximumEntryBytes<=0||
      limits.MaximumEntryBytes>8L*1024*1024*1024||limits.MaximumEntryBytes>limits.MaximumExpandedBytes)
      throw new ArgumentOutOfRangeException(nameof(limits),"Update extraction limits are invalid.");
  }
  private static void ValidateVersionDirectoryName(string value)
  {
    if(value.Length>128||!IsSafeWindowsSegment(value))
      throw new ArgumentException("Version directory must be one safe path component.","versionDirectoryName");
  }
  /// <summary>
  /// Rejects empty or over-255-character segments, "." and "..", trailing dots or spaces, control
  /// characters, Windows-invalid characters, separators and reserved device names.
  /// </summary>
  private static bool IsSafeWindowsSegment(string segment)=>
    segment.Length is>0 and<=255&&segment!="."&&segment!=".."&&!segment.EndsWith('.')&&
    !segment.EndsWith(' ')&&!segment.Any(character=>char.IsControl(character)||
      character is'"'or'*'or':'or'<'or'>'or'?'or'|'or'/'or'\\')&&!IsReservedWindowsName(segment);
  /// <summary>
  /// Example: root C:\s with candidate C:\s\v gives "v" and passes, while C:\other gives "..\other"
  /// and throws. A different drive gives a rooted result and throws.
  /// </summary>
  private static void EnsureContained(string root,string candidate)
  {
    string relative=Path.GetRelativePath(root,candidate);
    if(Path.IsPathRooted(relative)||relative==".."||
      relative.StartsWith(".."+Path.DirectorySeparatorChar,StringComparison.Ordinal))
      throw new InvalidDataException("Update extraction path escaped its staging directory.");
  }
  private static void EnsureNoExistingReparsePoint(string path)
  {
    // The walk stops at the first missing directory. Paths that do not exist yet are checked only
    // once they are created.
    for(var current=new DirectoryInfo(Path.GetFullPath(path));current!=null&&current.Exists;
      current=current.Parent)
      if((current.Attributes&FileAttributes.ReparsePoint)!=0)
        throw new IOException("Update staging path contains a reparse point.");
  }
  private static void EnsureNoReparsePointsRecursively(string root)
  {
    Stack<string> pending=new();
    pending.Push(root);
    while(pending.Count>0)
    {
      string current=pending.Pop();
      // The root itself is checked as well as its children, and only non-reparse directories are
      // pushed for descent.
      if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
        throw new IOException("Existing update staging directory contains a reparse point.");
      foreach(string entry in Directory.EnumerateFileSystemEntries(current))
      {
        if((File.GetAttributes(entry)&FileAttributes.ReparsePoint)!=0)
          throw new IOException("Existing update staging directory contains a reparse point.");
        if(Directory.Exists(entry))pending.Push(entry);
      }
    }
  }
  /// <summary>
  /// Errors are swallowed so that the caller rethrows the original extraction failure, not a
  /// cleanup error.
  /// </summary>
  private static void TryDeleteStagingDirectory(string root,string target)
  {
    try
    {
      EnsureContained(root,target);
      if(Directory.Exists(target))Directory.Delete(target,true);
    }
    catch{}
  }
}
/// <summary>
/// Immutable record holding a version, its staging directory path and the relative file paths.
/// </summary>
public sealed record StagedUpdate(
  Version Version,string DirectoryPath,IReadOnlyList<string> Files);
