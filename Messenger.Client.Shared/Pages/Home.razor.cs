/*
 * Root authorized page that shows the conversation sidebar and, when the route carries an id, a
 * chat pane for that conversation. On init it reads the user id from the auth claims, opens the
 * per-user cache, starts the cache updater and subscribes to connection changes. It then refreshes
 * the profile and connects the chat hub in the background. Route changes go through
 * OnParametersSet, which sets _conversationId and the pane's initial title fields, either from
 * values Select or CreateGroup filled in beforehand (marked by _lastNavId) or from the list row.
 * Closing a chat keeps the pane rendered under _closingId until an exit animation ends, and a lost
 * connection shows the offline banner only after a delay.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Messenger.Client.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using Messenger.Client.Shared.Auth;
using Messenger.Client.Shared.Components;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Pages
{
    [Authorize]
    [Route("/")]
    [Route("/c/{Id:guid}")]
    public partial class Home : ComponentBase, IDisposable
    {
        /// <summary>
        /// Bound from the "/c/{Id:guid}" route and null on "/". Only OnParametersSet reacts to it,
        /// and only when the value differs from the last one it handled.
        /// </summary>
        [Parameter]
        public Guid? Id { get; set; }

        /// <summary>
        /// Length of both exit animations: the chat pane closing and the offline banner fading out.
        /// </summary>
        private static readonly TimeSpan CloseAnimation = TimeSpan.FromMilliseconds(180);
        /// <summary>
        /// A disconnection shorter than this never shows the banner, because the next state change
        /// cancels the pending reveal and the reveal also rechecks Chat.IsConnected.
        /// </summary>
        private static readonly TimeSpan OfflineStatusDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// A cached profile older than this is fetched again from /me. For example, a profile
        /// cached 6 minutes ago is refetched, while one cached 2 minutes ago is kept.
        /// </summary>
        private static readonly TimeSpan ProfileSyncInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Added to every element built here so the scoped styles match; the markup strings carry
        /// the same attribute and must stay in step with it.
        /// </summary>
        private const string CssScope = "b-pht03a6duw";

        /// <summary>
        /// SVG path markup passed as the MudIcon Icon of the offline banner.
        /// </summary>
        private const string OfflineIcon =
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M24 15c0-2.64-2.05-4.78-4.65-4.96C18.67 6.59 15.64 4 12 4c-1.33 0-2.57.36-3.65.97l1.49 1.49C10.51 6.17 11.23 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 .99-.48 1.85-1.21 2.4l1.41 1.41c1.09-.92 1.8-2.27 1.8-3.81zM3.71 4.56c-.39.39-.39 1.02 0 1.41l2.06 2.06h-.42c-3.280.35-5.760 3.340-5.290 6.790C.46 17.84 3.19 20 6.22 20h11.51l1.29 1.29c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.12 4.56c-.39-.39-1.02-.39-1.41 0zM6 18c-2.21 0-4-1.79-4-4s1.79-4 4-4h1.73l8 8H6z\"/>";

        /// <summary>
        /// SVG path markup for the compose floating button.
        /// </summary>
        private const string ComposeIcon =
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

        /// <summary>
        /// Conversation the pane renders: the open one, or else the one still animating closed. It
        /// is null only when neither exists, and then the placeholder is shown.
        /// </summary>
        private Guid? ChatPane => _conversationId ?? _closingId;
        /// <summary>
        /// Adapts the tuple raised by ChatView's OnCall to the launcher's three separate arguments.
        /// </summary>
        private Task StartCallWith((Guid Id, string Title, bool Group) target)
            => Launcher.StartCallAsync(target.Id, target.Title, target.Group);

        /// <summary>
        /// Dialog result data is either a UserDto, which starts a direct chat, or the string
        /// "group", which creates a group; a cancel or any other data does nothing.
        /// </summary>
        private async Task OpenNewChat()
        {
            var parameters = new DialogParameters { ["ApiBaseUrl"] = ApiBase };
            var dialog = await DialogService.ShowAsync<NewChatDialog>("", parameters);
            var result = await dialog.Result;
            if (result is null || result.Canceled) return;
            if (result.Data is UserDto target)
                await StartDirect(target);
            else if (result.Data is string s && s == "group")
                await CreateGroup();
        }

        /// <summary>
        /// Open conversation; after OnParametersSet it always equals Id.
        /// </summary>
        private Guid? _conversationId;
        /// <summary>
        /// Conversation that was just closed and stays rendered with the closing class until
        /// _chatExit finishes.
        /// </summary>
        private Guid? _closingId;
        /// <summary>
        /// Last Id handled by OnParametersSet. Re-renders with the same route return early, so the
        /// pane fields are not reset.
        /// </summary>
        private Guid? _previousRouteId;
        /// <summary>
        /// Set just before navigating from code so that OnParametersSet keeps the pane fields
        /// already filled instead of overwriting them from the list; it is cleared once consumed.
        /// </summary>
        private Guid? _lastNavId;
        /// <summary>
        /// New group whose ChatView should open its setup on load; ChatView clears it through
        /// OnGroupSetupOpened.
        /// </summary>
        private Guid? _groupSetupId;
        /// <summary>
        /// Initial title, generated flag and other participant handed to ChatView; they are reset
        /// when the route goes back to "/".
        /// </summary>
        private string? _selectedTitle;
        private bool _selectedTitleGenerated;
        private Guid? _selectedOtherUserId;
        /// <summary>
        /// Stays Guid.Empty when the claims hold no parsable id, and in that case the cache is not
        /// initialized.
        /// </summary>
        private Guid _userId;
        /// <summary>
        /// Reference captured at render time, so it is null before the first render.
        /// </summary>
        private ConversationList? _list;
        private readonly ExitAnimation _chatExit = new(CloseAnimation);
        private readonly ExitAnimation _offlineStatusExit = new(CloseAnimation);
        private bool _showOfflineStatus;
        private bool _disposed;
        private CancellationTokenSource? _offlineStatusCts;
        /// <summary>
        /// API root from the Api:BaseUrl configuration key, falling back to localhost when the key
        /// is missing.
        /// </summary>
        private string ApiBase => Config["Api:BaseUrl"] ?? "http://localhost:5206";

        [Inject] private CallLauncher Launcher { get; set; } = null!;
        [Inject] private SessionTerminator Session { get; set; } = null!;
        [Inject] private IPushNotificationRegistration PushNotifications { get; set; } = null!;
        [Inject] private NotificationLifecycleService NotificationLifecycle { get; set; } = null!;
        [Inject] private IAppUpdateService AppUpdates { get; set; } = null!;
        [Inject] private IBackgroundConnection Background { get; set; } = null!;
        [Inject] private IStartupLocationShare StartupLocationShare { get; set; } = null!;
        [Inject] private IManagedDeviceCapability ManagedDeviceCapability { get; set; } = null!;
        [Inject] private TokenRefresher TokenRefresher { get; set; } = null!;
        [Inject] private JwtAuthStateProvider AuthProvider { get; set; } = null!;
        [Inject] private UiPreferences Preferences { get; set; } = null!;
        [Inject] private IJSRuntime JsRuntime { get; set; } = null!;
        [Inject] private NavigationManager Nav { get; set; } = null!;
        [Inject] private CacheUpdater CacheUpdater { get; set; } = null!;
        [Inject] private IClientCache Cache { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ChatClient Chat { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
        [Inject] private IConfiguration Config { get; set; } = null!;
        [Inject] private HttpClient Http { get; set; } = null!;

        /// <summary>
        /// Sequence numbers are fixed per call site so the renderer can match frames between
        /// renders; when editing, keep them unique and unchanged for existing nodes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Elchat")));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            // chat-open stays while the pane is closing as well, because ChatPane still has a
            // value then.
            builder.AddAttribute(5, "class", "home " + (ChatPane.HasValue ? "chat-open" : null));
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "aside");
            builder.AddAttribute(8, "class", "sidebar");
            builder.AddAttribute(9, CssScope);

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "side-top");
            builder.AddAttribute(12, CssScope);
            builder.AddMarkupContent(13,
                "<div class=\"mobile-list-title\" b-pht03a6duw><span class=\"mobile-brand-mark\" b-pht03a6duw><img src=\"_content/Messenger.Client.Shared/images/logo.svg\" alt b-pht03a6duw></span>\r\n                <span class=\"mobile-title-copy\" b-pht03a6duw>Чаты</span></div>");
            // One full menu and one compact copy in the mobile slot; both send group creation to
            // CreateGroup.
            builder.OpenComponent<AppMenu>(14);
            builder.AddComponentParameter(15, "OnCreateGroup", EventCallback.Factory.Create(this, new Func<Task>(CreateGroup)));
            builder.CloseComponent();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mobile-more-slot");
            builder.AddAttribute(19, CssScope);
            builder.OpenComponent<AppMenu>(20);
            builder.AddComponentParameter(21, "Compact", true);
            builder.AddComponentParameter(22, "OnCreateGroup", EventCallback.Factory.Create(this, new Func<Task>(CreateGroup)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "search");
            builder.AddAttribute(26, CssScope);
            builder.OpenComponent<UserPicker>(27);
            builder.AddComponentParameter(28, "ApiBaseUrl", ApiBase);
            builder.AddComponentParameter(29, "OnSelected", EventCallback.Factory.Create<UserDto>(this, new Func<UserDto, Task>(StartDirect)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "sidebar-scroll");
            builder.AddAttribute(33, CssScope);
            // The banner remains while its exit animation runs, and the closing class is added
            // during that time.
            if (_showOfflineStatus)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "offline-status " + (_offlineStatusExit.IsRunning ? "closing" : null));
                builder.AddAttribute(36, "role", "status");
                builder.AddAttribute(37, "aria-live", "polite");
                builder.AddAttribute(38, CssScope);
                builder.OpenComponent<MudIcon>(39);
                builder.AddComponentParameter(40, "Icon", OfflineIcon);
                builder.AddComponentParameter(41, "Size", Size.Small);
                builder.CloseComponent();
                builder.AddMarkupContent(43,
                    "<span b-pht03a6duw><strong b-pht03a6duw>Нет соединения</strong>\r\n                        <small b-pht03a6duw>Показаны сохранённые чаты</small></span>");
                builder.CloseElement();
            }
            builder.OpenComponent<ConversationFilterBar>(44);
            builder.CloseComponent();
            builder.OpenComponent<ConversationList>(46);
            builder.AddComponentParameter(47, "ApiBaseUrl", ApiBase);
            builder.AddComponentParameter(48, "SelectedId", _conversationId);
            builder.AddComponentParameter(49, "OnSelect", EventCallback.Factory.Create<ConversationSummaryDto>(this, new Action<ConversationSummaryDto>(Select)));
            builder.AddComponentParameter(50, "OnCreate", EventCallback.Factory.Create(this, new Func<Task>(OpenNewChat)));
            // Keeps _list pointing at the rendered list so other methods can reload it and look up
            // rows.
            builder.AddComponentReferenceCapture(51, component => _list = (ConversationList)component);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<MudFab>(53);
            builder.AddComponentParameter(54, "Class", "compose-fab");
            builder.AddComponentParameter(55, "Color", Color.Primary);
            builder.AddComponentParameter(56, "StartIcon", ComposeIcon);
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(OpenNewChat)));
            builder.AddComponentParameter(58, "title", "Новое сообщение");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(60, "section");
            builder.AddAttribute(61, "class", "chat-area");
            builder.AddAttribute(62, CssScope);
            if (ChatPane is { } paneId)
            {
                builder.OpenElement(63, "div");
                // closing is added when only _closingId keeps the pane alive.
                builder.AddAttribute(64, "class", "chat-pane " + (_conversationId.HasValue ? null : "closing"));
                builder.AddAttribute(65, CssScope);
                builder.OpenComponent<ChatView>(66);
                builder.AddComponentParameter(67, "ConversationId", paneId);
                builder.AddComponentParameter(68, "ApiBaseUrl", ApiBase);
                builder.AddComponentParameter(69, "UserId", _userId);
                builder.AddComponentParameter(70, "InitialTitle", _selectedTitle);
                builder.AddComponentParameter(71, "InitialTitleGenerated", _selectedTitleGenerated);
                builder.AddComponentParameter(72, "InitialOtherUserId", _selectedOtherUserId);
                // True only for the group that was just created.
                builder.AddComponentParameter(73, "OpenGroupSetupOnLoad", _groupSetupId == paneId);
                builder.AddComponentParameter(74, "OnGroupSetupOpened", EventCallback.Factory.Create(this, new Action(GroupSetupOpened)));
                builder.AddComponentParameter(75, "OnActivity", EventCallback.Factory.Create(this, new Func<Task>(RefreshList)));
                builder.AddComponentParameter(76, "OnBack", EventCallback.Factory.Create(this, new Func<Task>(CloseChat)));
                builder.AddComponentParameter(77, "OnCall", EventCallback.Factory.Create<(Guid Id, string Title, bool Group)>(this,
                    new Func<(Guid Id, string Title, bool Group), Task>(StartCallWith)));
                // Keying by conversation id makes a switch build a fresh ChatView instead of
                // feeding new parameters to the old instance.
                builder.SetKey(paneId);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                // Shown when no conversation is open or closing.
                builder.AddMarkupContent(78,
                    "<div class=\"placeholder\" b-pht03a6duw><div class=\"placeholder-card\" b-pht03a6duw><div class=\"placeholder-icon\" b-pht03a6duw><img src=\"_content/Messenger.Client.Shared/images/logo.svg\" alt b-pht03a6duw></div>\r\n                    <h1 b-pht03a6duw>Ваши сообщения</h1>\r\n                    <p b-pht03a6duw>Выберите чат или начните новый диалог.</p></div></div>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<NotificationPermissionPrompt>(80);
            builder.CloseComponent();
            builder.OpenComponent<InstallAppPrompt>(82);
            builder.CloseComponent();
            builder.OpenComponent<AppUpdateBanner>(84);
            builder.CloseComponent();
        }

        /// <summary>
        /// Order matters: the cache is initialized before CacheUpdater starts, and the connection
        /// handler is attached before the current state is read, so no change is missed.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            Preferences.Changed += OnPreferencesChanged;

            var state = await AuthState.GetAuthenticationStateAsync();
            // Uses the sub claim and falls back to the standard name-identifier claim URI.
            var sub = state.User.FindFirst("sub")?.Value
                      ?? state.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            // On a missing or malformed value TryParse leaves _userId as Guid.Empty.
            Guid.TryParse(sub, out _userId);

            if (_userId != Guid.Empty) await Cache.InitAsync(_userId);
            CacheUpdater.Start();
            Chat.ConnectionStateChanged += OnConnectionStateChanged;
            // Applies the current state once, because the event reports only changes.
            SetConnectionState(Chat.IsConnected);
            // Not awaited, so the page renders from the cache without waiting for the network.
            _ = InitializeOnlineServicesAsync();
        }

        /// <summary>
        /// Profile errors are handled separately from the hub connect. A 403 logs the user out and
        /// stops here, while any other failure is swallowed so the hub connect still runs.
        /// </summary>
        private async Task InitializeOnlineServicesAsync()
        {
            try
            {
                CachedProfile? cached = null;
                // A cache read failure counts as no cache, which forces a refetch.
                try
                {
                    cached = await Cache.GetProfileAsync();
                }
                catch
                {
                    cached = null;
                }

                if (cached is null || DateTimeOffset.UtcNow - cached.CachedAt > ProfileSyncInterval)
                {
                    var me = await Http.GetFromJsonAsync<UserDto>($"{ApiBase}/me");
                    if (me is not null)
                    {
                        // Keeps the cached avatar data only when the avatar key is unchanged;
                        // otherwise null is stored.
                        var avatarDataUrl = cached is not null && cached.User.AvatarKey == me.AvatarKey ? cached.AvatarDataUrl : null;
                        // A failed cache write is ignored, and the profile is simply fetched again
                        // on a later start.
                        try { await Cache.SaveProfileAsync(new CachedProfile(me, avatarDataUrl, DateTimeOffset.UtcNow)); } catch { }
                    }
                }
            }
            catch (HttpRequestException hx) when (hx.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // A 403 from /me is treated as an account without a phone number: the user sees an
                // error and the session ends.
                Snackbar.Add("Учётной записи не привязан номер телефона. Войдите по номеру — он обязателен.",
                    Severity.Error);
                await Session.LogoutAsync();
                return;   // термир. редирект — не продолжать инициализацию
            }
            catch
            {
                // нет сети — работаем дальше без "своих" данных
            }
            try
            {
                // Reached offline too, after the profile step failed quietly.
                await Chat.ConnectAsync($"{ApiBase}/hubs/chat");
            }
            catch
            {
                // SignalR can retry later; the loaded REST view stays usable.
            }
        }

        /// <summary>
        /// The callback runs through InvokeAsync to get onto the renderer's context, and it returns
        /// early if the page was disposed in the meantime.
        /// </summary>
        private void BeginCloseAnimation(Guid conversationId)
        {
            _closingId = conversationId;
            _chatExit.Begin(() => InvokeAsync(() =>
            {
                if (_disposed) return;
                _closingId = null;
                StateHasChanged();
            }));
        }

        /// <summary>
        /// Used when a conversation opens, so the closing pane is dropped at once instead of
        /// lingering.
        /// </summary>
        private void CancelCloseAnimation()
        {
            _chatExit.Cancel();
            _closingId = null;
        }
        /// <summary>
        /// _disposed lets animation and delay callbacks that are still in flight return without
        /// touching state or rendering.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            Chat.ConnectionStateChanged -= OnConnectionStateChanged;
            Preferences.Changed -= OnPreferencesChanged;
            _offlineStatusCts?.Cancel();
            _offlineStatusCts?.Dispose();
            _chatExit.Dispose();
            _offlineStatusExit.Dispose();
        }

        /// <summary>
        /// The event can fire off the renderer's context, so the work is handed to InvokeAsync
        /// without awaiting it.
        /// </summary>
        private void OnConnectionStateChanged(bool connected) => _ = ApplyConnectionStateAsync(connected);

        private async Task ApplyConnectionStateAsync(bool connected)
        {
            // A change that arrives after the page is torn down is ignored.
            try { await InvokeAsync(() => SetConnectionState(connected)); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Each call first cancels any pending delayed reveal. When connected, a visible banner
        /// that is not already fading starts its exit and is hidden when the exit ends. When
        /// disconnected, a running fade is stopped so the banner stays, and a reveal is scheduled
        /// if the banner is not yet shown.
        /// </summary>
        private void SetConnectionState(bool connected)
        {
            _offlineStatusCts?.Cancel();
            _offlineStatusCts?.Dispose();
            _offlineStatusCts = null;

            if (connected)
            {
                // Nothing to hide, or the banner is already fading.
                if (!_showOfflineStatus || _offlineStatusExit.IsRunning) return;
                _offlineStatusExit.Begin(() => InvokeAsync(() =>
                {
                    if (_disposed) return;
                    _showOfflineStatus = false;
                    StateHasChanged();
                }));
                // Renders now so the closing class applies while the exit runs.
                StateHasChanged();
                return;
            }

            if (_offlineStatusExit.IsRunning)
            {
                _offlineStatusExit.Cancel();
                StateHasChanged();
            }
            // Already visible, and any fade was stopped above, so no reveal is needed.
            if (_showOfflineStatus) return;

            // A new source per attempt lets a later call cancel just this reveal.
            var cts = new CancellationTokenSource();
            _offlineStatusCts = cts;
            _ = ShowOfflineStatusAfterDelayAsync(cts.Token);
        }

        private async Task ShowOfflineStatusAfterDelayAsync(CancellationToken token)
        {
            try
            {
                // Trace: the connection drops and then returns 1 s later. SetConnectionState(true)
                // cancels this token, Delay throws, and the catch ends quietly, so the banner
                // never appears.
                await Task.Delay(OfflineStatusDelay, token);
                await InvokeAsync(() =>
                {
                    // Rechecks in case the page was disposed or the connection came back before
                    // the delay ended.
                    if (_disposed || Chat.IsConnected) return;
                    _showOfflineStatus = true;
                    StateHasChanged();
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Preference changes can come from elsewhere, so the re-render is routed through
        /// InvokeAsync.
        /// </summary>
        private void OnPreferencesChanged()
        {
            _ = InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        private Task Logout() => Session.LogoutAsync();

        /// <summary>
        /// Creates or opens a direct chat and reloads the list so its row exists. It then selects a
        /// stub summary that carries the new id, the target's id and the phone number returned by
        /// the server; the other fields carry defaults.
        /// </summary>
        private async Task StartDirect(UserDto target)
        {
            // Offline, the request throws: the existing helper tells that apart from a rejection.
            HttpResponseMessage resp;
            // Network failures go to ShowOnlineActionUnavailable, while a non-success status or an
            // empty body shows a generic error.
            try { resp = await Http.PostAsync($"{ApiBase}/chats/direct/{target.Id}", null); }
            catch (HttpRequestException e) { ShowOnlineActionUnavailable("Не удалось начать чат", e); return; }
            if (!resp.IsSuccessStatusCode) { Snackbar.Add("Не удалось начать чат", Severity.Error); return; }
            var created = await resp.Content.ReadFromJsonAsync<StartDirectResponse>();
            if (created is null) { Snackbar.Add("Не удалось начать чат", Severity.Error); return; }
            if (_list is not null) await _list.ReloadAsync();
            Select(new ConversationSummaryDto(created.Id, null, false, 0, null, null, Guid.Empty, 0, false,
                DateTimeOffset.UtcNow, false, target.Id, created.PhoneNumber));   // target — адресат чата
        }

        /// <summary>
        /// Reloads the list even when the body is empty. A new group gets cleared pane fields,
        /// _lastNavId so OnParametersSet keeps them, and _groupSetupId so its setup opens on load.
        /// </summary>
        private async Task CreateGroup()
        {
            HttpResponseMessage resp;
            try { resp = await Http.PostAsync($"{ApiBase}/chats/group", null); }
            catch (HttpRequestException e) { ShowOnlineActionUnavailable("Не удалось создать группу", e); return; }
            if (!resp.IsSuccessStatusCode) { Snackbar.Add("Не удалось создать группу", Severity.Error); return; }
            var newGroup = await resp.Content.ReadFromJsonAsync<CreatedConversationDto>();
            if (_list is not null) await _list.ReloadAsync();
            if (newGroup is not null)
            { _groupSetupId = newGroup.Id; _lastNavId = newGroup.Id; _selectedTitle = null; _selectedTitleGenerated = false; _selectedOtherUserId = null; Nav.NavigateTo($"/c/{newGroup.Id}"); }
        }

        /// <summary>
        /// Opens a chat from a list row or a stub row. The pane fields are filled here and
        /// _lastNavId tells OnParametersSet not to look them up again; a stub without a title
        /// shows the phone number.
        /// </summary>
        private void Select(ConversationSummaryDto c)
        {
            _selectedTitle = string.IsNullOrWhiteSpace(c.Title) ? c.OtherUserPhone : c.Title;
            _selectedTitleGenerated = c.IsTitleGenerated;
            _selectedOtherUserId = c.OtherUserId;
            _lastNavId = c.Id;
            Nav.NavigateTo($"/c/{c.Id}");
        }

        /// <summary>
        /// Clearing this stops later re-renders of the same pane from opening the setup again.
        /// </summary>
        private void GroupSetupOpened() => _groupSetupId = null;

        /// <summary>
        /// Unreachable errors are reported as Info and all others as Warning, with the message
        /// built by HttpFailure.Describe.
        /// </summary>
        private void ShowOnlineActionUnavailable(string onlineFailure, Exception error)
        {
            // A server rejection is not a connectivity loss: report it as a warning.
            Snackbar.Add(HttpFailure.Describe(error, onlineFailure),
                HttpFailure.IsUnreachable(error) ? Severity.Info : Severity.Warning);
        }

        /// <summary>
        /// Clears _lastNavId so a stale mark cannot suppress the row lookup on the next navigation.
        /// A failed JS check counts as no history, and the fallback replaces the history entry so
        /// Back does not reopen the closed chat.
        /// </summary>
        private async Task CloseChat()
        {
            _lastNavId = null;
            // Вернуться в предыдущий раздел (мы могли открыть чат из Контактов); иначе в общий список чатов.
            bool canBack;
            try { canBack = await JsRuntime.InvokeAsync<bool>("messengerCanGoBack"); } catch { canBack = false; }
            if (canBack)
                await JsRuntime.InvokeVoidAsync("history.back");
            else
                Nav.NavigateTo("/", new NavigationOptions { ReplaceHistoryEntry = true });
        }

        /// <summary>
        /// Trace: Select on A sets the fields and _lastNavId = A. Here Id A differs from the
        /// previous id, so _conversationId becomes A, any closing pane is dropped, and the match on
        /// _lastNavId clears it and keeps the fields. A typed URL has no mark, so the fields come
        /// from the list row.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (Id == _previousRouteId) return;
            var previousConversationId = _conversationId;
            _previousRouteId = Id;
            _conversationId = Id;
            if (Id is null)
            {
                _selectedTitle = null;
                _selectedTitleGenerated = false;
                _selectedOtherUserId = null;
                // Animates only when a chat was actually open.
                if (previousConversationId is { } closingId) BeginCloseAnimation(closingId);
                return;
            }
            // Opening a chat during a close animation drops the closing pane.
            CancelCloseAnimation();
            if (Id == _lastNavId)
            {
                _lastNavId = null;
                return;
            }
            // When _list is not yet captured or has no such row, the title and other user are null
            // and the flag is false.
            var row = _list?.GetById(Id.Value);
            _selectedTitle = row?.Title;
            _selectedTitleGenerated = row?.IsTitleGenerated ?? false;
            _selectedOtherUserId = row?.OtherUserId;
        }

        /// <summary>
        /// Raised by ChatView activity so the sidebar reflects new messages; nothing happens before
        /// the list is captured.
        /// </summary>
        private async Task RefreshList()
        {
            if (_list is not null) await _list.ReloadAsync();
        }
    }
}
