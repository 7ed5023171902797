using System.Net;
using System.Net.Http.Json;
using Messenger.Client.Core;
using Messenger.Client.Shared.Services;
using Messenger.Contracts.Legal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Pages;

// Экран с текстом соглашения и кнопкой принятия.
[Route("/agreement")]
[Authorize]
public partial class Agreement : ComponentBase
{
    /// <summary>
    /// Edition built into this app; it is sent on accept and compared with the server's required
    /// edition.
    /// </summary>
    const string Version = "1.1";

    [Inject] public required HttpClient Http { get; init; }
    [Inject] public required NavigationManager Nav { get; init; }
    [Inject] public required IAuthEndpointProvider AuthEndpoints { get; init; }
    [Inject] public required SessionTerminator Session { get; init; }

    /// <summary>Версия, которую требует сервер.</summary>
    string? RequiredVersion { get; set; }
    bool Accepted { get; set; }
    bool Busy { get; set; }
    string? Error { get; set; }

    /// <summary>Устаревшая сборка (например, PWA в кэше): её версия не совпадает с требуемой сервером.</summary>
    bool Outdated => !string.IsNullOrEmpty(RequiredVersion) && !string.Equals(RequiredVersion, Version, StringComparison.Ordinal);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var status = await Http.GetFromJsonAsync<AgreementStatusDto>("/legal/agreement/status");
            // A null status leaves RequiredVersion unset, so Outdated stays false and the consent
            // form is shown.
            if (status is null) return;          // соглашение не требуется — остаёмся на экране сами
            RequiredVersion = status.RequiredVersion;
            // Replace keeps the agreement screen out of history, so Back does not return here once
            // accepted.
            if (status.Accepted) Nav.NavigateTo("/", forceLoad: false, replace: true);
        }
        catch (HttpRequestException)
        {
            // Нет сети: пользователь увидит инлайн-«Нет связи с сервером» при нажатии.
        }
    }

    async Task AcceptAsync()
    {
        // Guards against a double submit while a request is in flight and against acceptance
        // without the checkbox.
        if (!Accepted || Busy) return;
        Busy = true;
        Error = null;
        try
        {
            // Reports which client kind accepted: "web" only when the auth base path is exactly
            // "/auth".
            var source = AuthEndpoints.BasePath == "/auth" ? "web" : "native";
            using var response = await Http.PostAsJsonAsync("/legal/agreement/accept",
                new AcceptAgreementRequest(Version, source));
            if (response.IsSuccessStatusCode)
            {
                Nav.NavigateTo("/", forceLoad: false, replace: true);
                return;
            }
            // Строка, которую сервер не требует (например, конфликт версий): честный текст ошибки.
            Error = response.StatusCode == HttpStatusCode.Conflict
                ? "Сервер требует другую редакцию соглашения — обновите приложение."
                : "Не удалось сохранить согласие. Попробуйте ещё раз.";
        }
        catch (HttpRequestException)
        {
            Error = "Нет связи с сервером. Попробуйте ещё раз.";
        }
        finally
        {
            // Runs on every path, so the buttons are enabled again after success, error or lost
            // connection.
            Busy = false;
        }
    }

    Task SignOutAsync() => Session.LogoutAsync();
}
