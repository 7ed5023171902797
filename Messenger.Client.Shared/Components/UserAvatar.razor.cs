using System;
using System.Threading.Tasks;
using Messenger.Client.Shared.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Круглый аватар пользователя: картинка (ссылка от <see cref="IAvatarService"/>) или инициалы
/// на цветном круге. <see cref="ChildContent"/> — дополнительное содержимое внутри круга
/// (онлайн-точка списка чатов).
/// </summary>
public partial class UserAvatar
{
    // Имя берётся у владельца — не надо тащить профиль ради инициалов.
    // KeyId — ключ для инициалов и цвета; без KeyId берётся UserId.
    [Parameter] public Guid UserId { get; set; }
    [Parameter] public Guid? KeyId { get; set; }
    [Parameter] public string? Name { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IAvatarService Avatars { get; set; } = null!;

    private string _initials = "?";
    private string _color = "#888";
    private string? _url;
    private Guid _loadedFor;

    protected override void OnParametersSet()
    {
        // Initials and colour are recomputed on every parameter set, since Name or KeyId can
        // change while UserId stays the same.
        var keyId = KeyId ?? UserId;
        _initials = ConversationDisplay.Initials(Name, keyId);
        _color = ConversationDisplay.Color(Name, keyId);
        // Guid.Empty matches the initial _loadedFor, so an empty UserId never loads and keeps the
        // initials.
        if (UserId == _loadedFor) return; // ререндер списка — аватар тот же
        _loadedFor = UserId;
        _url = null;
        if (UserId != Guid.Empty) _ = LoadAsync(UserId);
    }

    private async Task LoadAsync(Guid id)
    {
        var url = await Avatars.GetAvatarUrlAsync(id);
        // If UserId changed during the await, the older result is dropped so it cannot overwrite
        // the newer picture.
        if (id != _loadedFor) return; // строку заменили, пока грузили
        _url = url;
        // This runs after an await outside the render cycle, so StateHasChanged is routed through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }
}
