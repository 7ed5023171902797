/*
 * Implements system notifications through browser functions under `tgNotifications` using JS
 * interop. Every call catches JSException and falls back: permission queries return Unsupported,
 * show calls return false, and close calls do nothing. Two DotNetObjectReference bridges let the
 * browser call back. The call-action bridge lives while a handler is registered. The permission
 * watch is created on the first PermissionChanged subscription and kept until Dispose. Permission
 * strings from the browser are mapped to the enum by Parse.
 */
using Messenger.Client.Core;
using Microsoft.JSInterop;
using System.Collections.Concurrent;

namespace Messenger.Client.Shared.Services;

public sealed class SystemNotificationService(IJSRuntime js) : ISystemNotificationService, IDisposable
{
    /// <summary>
    /// Replaced on each RegisterCallHandlerAsync and disposed by UnregisterCallHandlerAsync or
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<CallActionBridge>? _callBridge;
    private DotNetObjectReference<PermissionWatch>? _permissionWatch;
    private Action? _permissionChanged;

    /// <summary>The web notification sound calls the application sound service;
    /// the Android host owns the native sound behind the system notification.</summary>
    public bool UsesPlatformSound => false;
    /// <summary>
    /// Opening settings is not offered, and OpenSettingsAsync is a no-op.
    /// </summary>
    public bool CanOpenSettings => false;

    public event Action? PermissionChanged
    {
        // Every subscription starts EnsurePermissionWatchAsync without awaiting it. Removing
        // handlers never stops the watch; only Dispose does.
        add { _permissionChanged += value; _ = EnsurePermissionWatchAsync(); }
        remove => _permissionChanged -= value;
    }

    public Task OpenSettingsAsync() => Task.CompletedTask;

    private async Task EnsurePermissionWatchAsync()
    {
        // _permissionWatch is assigned before the first await, so later subscriptions return here
        // instead of registering again.
        if (_permissionWatch is not null) return;
        // The lambda reads _permissionChanged when a change fires, so handlers added after the
        // watch starts are also notified.
        _permissionWatch = DotNetObjectReference.Create(new PermissionWatch(() => _permissionChanged?.Invoke()));
        // If registration fails, the reference is still kept, so no later subscription retries it.
        try { await js.InvokeVoidAsync("tgNotifications.watchPermission", _permissionWatch); }
        catch (JSException) { /* watching is opportunistic */ }
    }

    public async Task<SystemNotificationPermission> GetPermissionAsync()
    {
        // Example: "granted" maps to Granted; any unrecognised string, or a JSException, gives
        // Unsupported.
        try { return Parse(await js.InvokeAsync<string>("tgNotifications.permission")); }
        catch (JSException) { return SystemNotificationPermission.Unsupported; }
    }

    public async Task<SystemNotificationPermission> RequestPermissionAsync()
    {
        try { return Parse(await js.InvokeAsync<string>("tgNotifications.requestPermission")); }
        catch (JSException) { return SystemNotificationPermission.Unsupported; }
    }

    public async Task<bool> ShowAsync(
        IncomingMessagePresentation notification,
        bool silent = true)
    {
        try
        {
            // Silent when the app plays its own sound, as for an incoming call.
            return await js.InvokeAsync<bool>(
                "tgNotifications.show",
                notification.Title,
                notification.Body,
                notification.Tag,
                notification.Url,
                silent);
        }
        catch (JSException) { return false; }
    }

    /// <summary>
    /// The conversation id is passed to the browser as a Guid argument.
    /// </summary>
    public async Task CloseConversationAsync(Guid conversationId)
    {
        try { await js.InvokeVoidAsync("tgNotifications.closeConversation", conversationId); }
        catch (JSException) { /* the notification may already be handled */ }
    }

    public async Task<bool> ShowIncomingCallAsync(
        IncomingCallPresentation notification, bool silent)
    {
        try
        {
            return await js.InvokeAsync<bool>(
                "tgNotifications.showIncomingCall",
                notification.Title,
                notification.Body,
                notification.CallId,
                notification.Url,
                silent);
        }
        catch (JSException) { return false; }
    }

    public async Task CloseIncomingCallAsync(string callId)
    {
        try { await js.InvokeVoidAsync("tgNotifications.closeIncomingCall", callId); }
        catch (JSException) { /* handled or absent */ }
    }

    public async Task CloseAllAsync()
    {
        try { await js.InvokeVoidAsync("tgNotifications.closeAll"); }
        catch (JSException) { /* service unsupported or absent */ }
    }

    public async Task RegisterCallHandlerAsync(Func<string, string?, Task> handler)
    {
        // Unregistering first guarantees at most one bridge at a time and disposes the previous
        // reference.
        await UnregisterCallHandlerAsync();
        _callBridge = DotNetObjectReference.Create(new CallActionBridge(handler));
        try { await js.InvokeVoidAsync("tgNotifications.registerCallHandler", _callBridge); }
        catch (JSException) { /* call notification actions are unsupported */ }
    }

    public async Task UnregisterCallHandlerAsync()
    {
        // The browser side is told to drop the handler before the .NET reference is disposed.
        try { await js.InvokeVoidAsync("tgNotifications.unregisterCallHandler"); }
        catch (JSException) { /* disposal tolerates an unavailable browser service */ }
        _callBridge?.Dispose();
        _callBridge = null;
    }

    public void Dispose()
    {
        _callBridge?.Dispose();
        _callBridge = null;
        // Unwatching is sent only if a watch was ever created.
        if (_permissionWatch is null) return;
        js.InvokeVoidAsync("tgNotifications.unwatchPermission").AsTask();
        _permissionWatch.Dispose();
        _permissionWatch = null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive.
    /// </summary>
    private static SystemNotificationPermission Parse(string value) => value switch
    {
        "granted" => SystemNotificationPermission.Granted,
        "denied" => SystemNotificationPermission.Denied,
        "default" => SystemNotificationPermission.Default,
        _ => SystemNotificationPermission.Unsupported
    };

    private sealed class CallActionBridge(Func<string, string?, Task> handler)
    {
        /// <summary>
        /// The browser calls this with an action name and an optional call id, and both are
        /// forwarded unchanged to the registered handler.
        /// </summary>
        [JSInvokable]
        public Task OnCallNotificationAction(string action, string? callId) =>
            handler(action, callId);
    }

    /// <summary>Relays a permission change from the browser's observer to this
    /// service's subscribers.</summary>
    private sealed class PermissionWatch(Action changed)
    {
        [JSInvokable]
        public void OnPermissionChanged() => changed();
    }
}
