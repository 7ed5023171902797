/*
 * Stages of an app update: idle, downloading, ready, or failed.
 */
namespace Messenger.Client.Core;

public enum AppUpdateStage
{
    Idle,
    Downloading,
    ReadyToInstall,
    Failed,
}
