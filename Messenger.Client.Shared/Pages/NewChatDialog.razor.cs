/*
 * Backs a dialog for picking a user to start a chat with, or for choosing to create a group
 * instead. On initialization it fills the user list from the cached contact directory and keeps
 * each contact's local name. It then merges in users from the server's /users endpoint. When the
 * query normalizes through KyrgyzPhoneNumber, it looks the number up on the server and merges any
 * matches into the same list. Filtered narrows that list for display, and the Select, NewGroup and
 * Cancel handlers close the dialog.
 */
using Messenger.Client.Core;
using Messenger.Client.Shared.Services;
using Messenger.Contracts;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Net.Http.Json;
namespace Messenger.Client.Shared.Pages;

public partial class NewChatDialog
{
    [Inject] private IClientCache Cache { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Parameter] public string ApiBaseUrl { get; set; } = "";
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    private string _query = "";
    /// <summary>
    /// Picks the contact's local name first, then a non-blank display name, and otherwise the
    /// username.
    /// </summary>
    private string Name(UserDto u) => _localNames.TryGetValue(u.Id, out var n) ? n
        : !string.IsNullOrWhiteSpace(u.DisplayName) ? u.DisplayName : u.Username;
    private List<UserDto>? _users;
    private bool _loadFailed, _offline;
    private readonly Dictionary<Guid, string> _localNames = [];
    /// <summary>
    /// Holds every number already queried, even ones whose lookup failed or found nobody, so each
    /// normalized number is sent to the server at most once.
    /// </summary>
    private readonly HashSet<string> _lookedUpPhones = [];

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var dir = await Cache.GetContactDirectoryAsync();
            if (dir is not null)
            {
                _users = dir.Contacts.Select(c => c.User).ToList();
                foreach (var c in dir.Contacts)
                    if (!string.IsNullOrWhiteSpace(c.LocalName)) _localNames[c.User.Id] = c.LocalName;
            }
        }
        catch { }
        // Cached users come first in the merged list, and DistinctBy keeps the first entry for
        // each Id, so cached entries win over server entries.
        try
        {
            var users = await Http.GetFromJsonAsync<List<UserDto>>(ApiBaseUrl + "/users") ?? [];
            _users = (_users ?? []).Concat(users).DistinctBy(u => u.Id).ToList();
        }
        catch (Exception ex)
        {
            _offline = HttpFailure.IsUnreachable(ex);
            // A failed fetch keeps any cached users usable, and _loadFailed is set only when none
            // are left to show.
            _users ??= [];
            _loadFailed = _users.Count == 0;
        }
    }

    private async Task OnQueryChangedAsync()
    {
        // HashSet.Add returns false for a number that is already in the set, which ends the method
        // early.
        if (!KyrgyzPhoneNumber.TryNormalize(_query, out var phoneNumber) || !_lookedUpPhones.Add(phoneNumber)) return;
        try
        {
            var users = await Http.GetFromJsonAsync<List<UserDto>>(
                ApiBaseUrl + "/users?query=" + Uri.EscapeDataString(phoneNumber)) ?? [];
            if (users.Count == 0) return;
            _users = (_users ?? []).Concat(users).DistinctBy(u => u.Id).ToList();
            _loadFailed = false;
        }
        catch (Exception ex) { _offline = HttpFailure.IsUnreachable(ex); }
    }

    /// <summary>
    /// A blank query shows every user. Otherwise the last clause also matches a stored phone equal
    /// to the query's normalized form, even when the raw query text does not appear in it.
    /// </summary>
    private List<UserDto> Filtered => _users is null
        ? []
        : string.IsNullOrWhiteSpace(_query)
            ? _users
            : _users.Where(u => Name(u).Contains(_query, StringComparison.OrdinalIgnoreCase)
                || u.Username.Contains(_query, StringComparison.OrdinalIgnoreCase)
                || (u.Phone?.Contains(_query, StringComparison.Ordinal) ?? false)
                || (KyrgyzPhoneNumber.TryNormalize(_query, out var phone) && u.Phone == phone))
                .ToList();

    private void Select(UserDto u)
    {
        // Local contact/profile labels take precedence over the account's
        // global display name when both exist.
        MudDialog!.Close(DialogResult.Ok(u with
        {
            DisplayName = Name(u)
        }));
    }
    private void NewGroup()
    {
        // Passes the string "group" rather than a UserDto, so the caller can tell the two outcomes
        // apart by the result's type.
        MudDialog!.Close(DialogResult.Ok("group"));
    }
    private void Cancel() { MudDialog!.Cancel(); }
}
