using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Вызов JS, который может сорваться: соединение с браузером рвётся или компонент уже закрыт.
/// </summary>
internal static class JsCall
{
    public static async Task VoidAsync(IJSRuntime js, ILogger logger, string identifier, params object?[] args)
    {
        try
        {
            await js.InvokeVoidAsync(identifier, args);
        }
        catch (JSException exception)
        {
            // A script error is logged, not rethrown. The caller carries on as if the call
            // succeeded.
            Broken(logger, identifier, exception);
        }
        catch (Exception exception) when (IsGone(exception))
        {
            // Чат закрыли, пока вызов шёл.
        }
    }

    public static async Task<T?> Async<T>(IJSRuntime js, ILogger logger, string identifier, params object?[] args)
    {
        try
        {
            return await js.InvokeAsync<T>(identifier, args);
        }
        catch (JSException exception)
        {
            Broken(logger, identifier, exception);
            // On failure, callers get default(T) instead of an exception, so they must be ready
            // for null or zero.
            return default;
        }
        catch (Exception exception) when (IsGone(exception))
        {
            return default;
        }
    }

    /// <summary>Обрыв соединения, освобождение и отмену считаем штатными.</summary>
    public static bool IsGone(Exception exception) =>
        exception is JSDisconnectedException or ObjectDisposedException or OperationCanceledException;

    /// <summary>
    /// Сбой скрипта в браузере записывается в журнал и не прерывает работу компонента.
    /// </summary>
    private static void Broken(ILogger logger, string identifier, JSException exception) =>
        logger.LogError(exception, "Вызов {Identifier} в браузере не выполнен.", identifier);
}
