/*
 * Pairs the caller's power level in a conversation with the minimum level each action needs, and
 * turns each pair into a permission flag by comparing the two.
 */
namespace Messenger.Contracts;

public record ConversationPowerLevelsDto(
    int MyPowerLevel,
    int SendMessage,
    int Invite,
    int RemoveMember,
    int DeleteOthersMessages,
    int Rename,
    int ChangePowerLevels,
    int PinMessage,
    int ChangeHistoryVisibility,
    int StartCall)
{
    /// <summary>
    /// Meeting the threshold is enough: MyPowerLevel 50 with SendMessage 50 gives true, and 49
    /// gives false.
    /// </summary>
    public bool CanSendMessage => MyPowerLevel >= SendMessage;
    public bool CanInvite => MyPowerLevel >= Invite;
    public bool CanRemoveMember => MyPowerLevel >= RemoveMember;
    public bool CanDeleteOthersMessages => MyPowerLevel >= DeleteOthersMessages;
    public bool CanRename => MyPowerLevel >= Rename;
    public bool CanChangePowerLevels => MyPowerLevel >= ChangePowerLevels;
    public bool CanStartCall => MyPowerLevel >= StartCall;
}
