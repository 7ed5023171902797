/*
 * Enumerations naming chat layers, attachment upload states, composer actions and conversation
 * list scopes.
 */
namespace Messenger.Client.Shared.Chat;

public enum ChatLayer { Info, Thread, Members, Viewer, Location }
public enum AttachmentState { Waiting, Uploading, Failed }

public enum ComposerAction { Send, Reply, Edit }
public enum ConversationScope { All, Unread, Groups }
