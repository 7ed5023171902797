/*
 * Declares client core contracts for where incoming messages appear, saving a sync cursor, opening
 * links in-app, and reporting errors.
 */
namespace Messenger.Client.Core;

public enum IncomingMessageSurface
{
    InApp,
    System,
}

public interface ISyncCursorStore
{
    Task<string> LoadAsync();

    Task SaveAsync(string cursor);
}

public interface IInAppBrowser
{
    Task<bool> OpenAsync(Uri uri, CancellationToken cancellationToken = default);
}

public interface IClientErrorReporter
{
    void Report(string context, Exception exception);
}
