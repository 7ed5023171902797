/*
 * Each threshold is nullable and defaults to null, so a request can supply any subset of them by
 * name.
 */
namespace Messenger.Contracts;

public record UpdateConversationPowerLevelsRequest(
    int? SendMessage = null,
    int? Invite = null,
    int? RemoveMember = null,
    int? DeleteOthersMessages = null,
    int? Rename = null,
    int? ChangePowerLevels = null,
    int? PinMessage = null,
    int? ChangeHistoryVisibility = null,
    int? StartCall = null);
