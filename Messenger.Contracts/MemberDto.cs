using System;

namespace Messenger.Contracts;

/// <summary>
/// Unsealed record: derived records may extend it, and equality then also compares runtime type.
/// </summary>
public record MemberDto(
    Guid UserId,
    string Name,
    string Role,
    string? Phone = null,
    // Latest seq this member has acknowledged (others' own receipts), populated
    // only on peer-member responses (e.g. peer-list), else null — drives the
    // group "seen by" rendering.
    long? ReadReceiptSeq = null,
    // The member's explicit moderator power level; 0 means unset.
    int PowerLevel = 0);
