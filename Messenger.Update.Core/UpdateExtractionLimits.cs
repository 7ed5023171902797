/*
 * Caps on entry count, total expanded size and single-entry size.
 */
namespace Messenger.Update.Core;
public sealed record UpdateExtractionLimits(
  int MaximumEntries,long MaximumExpandedBytes,long MaximumEntryBytes);
