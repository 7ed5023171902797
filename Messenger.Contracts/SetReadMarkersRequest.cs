/*
 * Either sequence may be null; FullyReadToEnd defaults to false when omitted.
 */
namespace Messenger.Contracts;

public sealed record SetReadMarkersRequest(
    long? ReadReceiptSeq,
    long? FullyReadSeq,
    bool FullyReadToEnd = false);
