/*
 * Theme choice: follow the system, or use light or dark.
 */
namespace Messenger.Client.Shared.Services;

public enum ThemeMode { System, Light, Dark }
