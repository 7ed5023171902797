/*
 * Renders the reverse sign-in flow according to `Flow.Phase`. While the phase is Idle or Starting
 * it shows a spinner. While Waiting it shows the channel card: an open-link button, a QR code on
 * web only, the manual key and a waiting hint. Any other phase shows the error with a restart
 * button. After the first render the component starts the flow, polls until it settles, and raises
 * `OnCodeSent` when the phase is CodeSent. `Flow.Changed` triggers re-renders, and each later
 * render rebuilds the QR if the deep link changed. One cancellation source, cancelled in
 * `Dispose`, covers the flow calls and link opening.
 */
using Messenger.Client.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Messenger.Client.Shared.Auth;
using MudBlazor;

namespace Messenger.Client.Shared.Components;

/// <summary>
/// Общий для Blazor- и MAUI-входа блок обратного входа: ожидание, карточка со ссылкой, QR на web и
/// ручной ввод кода. Всё отличие от телефонного входа — внутри <see cref="ReverseLoginFlow"/> и в
/// выбранном сервером канале; здесь нет условий по каналу.
/// QR — только на web: на телефоне им сканировать нечего, а браузер умеет отдать ссылку сам.
/// </summary>
public class ReverseSignIn : ComponentBase, IDisposable
{
	/// <summary>
	/// Added as a valueless attribute to every element this component writes, including those
	/// inside raw markup strings.
	/// </summary>
	private const string Scope = "b-ongw2zsamt";
	/// <summary>
	/// Raw markup passed to MudBlazor icon parameters.
	/// </summary>
	private const string OpenIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 19H6c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h5c.55 0 1-.45 1-1s-.45-1-1-1H5c-1.11 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2v-6c0-.55-.45-1-1-1s-1 .45-1 1v5c0 .55-.45 1-1 1zM14 4c0 .55.45 1 1 1h2.59l-9.13 9.13c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L19 6.41V9c0 .55.45 1 1 1s1-.45 1-1V4c0-.55-.45-1-1-1h-5c-.55 0-1 .45-1 1z\"/>";
	private const string ErrorIcon = "<path d=\"M12 7c.55 0 1 .45 1 1v4c0 .55-.45 1-1 1s-1-.45-1-1V8c0-.55.45-1 1-1zm-.01-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm1-3h-2v-2h2v2z\"/>";

	/// <summary>
	/// One source for the component's whole lifetime, so the first run and every restart share the
	/// same token.
	/// </summary>
	private readonly CancellationTokenSource _cancellation = new();
	/// <summary>
	/// `_qr` is the image source built from the link, and `_qrFor` is the link it was built for.
	/// </summary>
	private string? _qr;
	private string? _qrFor;

	/// <summary>Ход входа. Владелец страницы показывает этот блок только пока он не перешёл в Sent.</summary>
	[Parameter, EditorRequired] public ReverseLoginFlow Flow { get; set; } = null!;
	/// <summary>На web кнопка открывает ссылку сама и показывается QR; иначе ссылку открывает <see cref="IExternalUriLauncher"/>.</summary>
	[Parameter] public bool IsWeb { get; set; }
	/// <summary>Код подтверждения получен: страница переходит на свой экран с кодом.</summary>
	[Parameter] public EventCallback OnCodeSent { get; set; }
	/// <summary>Вернуться к телефонному входу с заранее указанным номером.</summary>
	[Parameter] public EventCallback OnBack { get; set; }
	/// <summary>
	/// Used only when not on web, through `OpenChannelAsync`.
	/// </summary>
	[Inject] private IExternalUriLauncher UriLauncher { get; set; } = null!;

	/// <summary>
	/// The handler is removed in `Dispose`, so the subscription lives exactly as long as the
	/// component.
	/// </summary>
	protected override void OnInitialized() => Flow.Changed += OnFlowChanged;

	/// <summary>
	/// Ход стартует после первой отрисовки, чтобы карточка ожидания была уже видна.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// QR строится при последующих отрисовках: ссылка появляется только после старта хода.
		// Сравнение с _qrFor срабатывает один раз на значение.
		if (!firstRender)
		{
			// A new QR calls `StateHasChanged`, which causes one more render. That pass finds the
			// link equal to `_qrFor` and stops, so there is no render loop.
			RefreshQr();
			return;
		}
		// The whole start-and-poll sequence is awaited inside the first after-render call.
		await RunAsync();
	}

	public void Dispose()
	{
		// Unsubscribing before cancelling keeps a late `Changed` event from asking a disposed
		// component to render.
		Flow.Changed -= OnFlowChanged;
		_cancellation.Cancel();
		_cancellation.Dispose();
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Bound to the restart button in the failure branch; it runs the same start-then-poll
	/// sequence.
	/// </summary>
	private async Task RestartAsync() => await RunAsync();

	private async Task RunAsync()
	{
		// `StartAsync` must finish before polling, because polling follows the flow that start set
		// up.
		await Flow.StartAsync(_cancellation.Token);
		await Flow.PollUntilSettledAsync(_cancellation.Token);
		// Only CodeSent notifies the page. Any other settled phase leaves this component in place
		// and shows the failure branch.
		if (Flow.Phase == ReverseLoginPhase.CodeSent) await OnCodeSent.InvokeAsync();
	}

	private async Task OpenChannelAsync()
	{
		// A null, empty or relative link does nothing and shows no message.
		if (Uri.TryCreate(Flow.DeepLink, UriKind.Absolute, out var uri))
			await UriLauncher.OpenAsync(uri, _cancellation.Token);
	}

	/// <summary>
	/// QR перевычисляем только когда ссылка сменилась.
	/// </summary>
	private void RefreshQr()
	{
		if (!IsWeb) return;
		var link = Flow.DeepLink;
		// Skips a null or empty link, and skips a link identical to the one already drawn. For
		// example, a second render with the same link returns here.
		if (link is not { Length: > 0 } || link == _qrFor) return;
		_qrFor = link;
		_qr = LoginLinkQr.DataUri(link);
		StateHasChanged();
	}

	/// <summary>
	/// `InvokeAsync` moves the re-render onto the renderer's context, so the event may be raised
	/// from any thread.
	/// </summary>
	private void OnFlowChanged() => InvokeAsync(StateHasChanged);

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Sequence numbers are fixed per source position, and each branch uses its own range so
		// the diff matches elements across renders. New entries need unused numbers.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "whatsapp-signin");
		builder.AddAttribute(2, Scope);

		// Idle and Starting share the same spinner card.
		if (Flow.Phase is ReverseLoginPhase.Idle or ReverseLoginPhase.Starting)
		{
			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "whatsapp-waiting");
			builder.AddAttribute(5, Scope);
			builder.OpenComponent<MudProgressCircular>(6);
			builder.AddComponentParameter(7, "Indeterminate", true);
			builder.AddComponentParameter(8, "Size", Size.Small);
			builder.CloseComponent();
			builder.AddMarkupContent(9, $"<span {Scope}>Готовим вход…</span>");
			builder.CloseElement();
		}
		else if (Flow.Phase == ReverseLoginPhase.Waiting)
		{
			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "login-copy");
			builder.AddAttribute(12, Scope);
			builder.OpenElement(13, "strong");
			builder.AddAttribute(14, Scope);
			builder.AddContent(15, Flow.Channel.WaitingTitle);
			builder.CloseElement();
			builder.OpenElement(16, "p");
			builder.AddAttribute(17, "class", "hint");
			builder.AddAttribute(18, Scope);
			builder.AddContent(19, Flow.Channel.Instruction);
			builder.CloseElement();
			builder.CloseElement();

			// The label fragment has its own builder, so its sequence 0 does not clash with the
			// outer numbers.
			RenderFragment openLabel = label => label.AddContent(0, Flow.Channel.OpenButton);
			builder.OpenComponent<MudButton>(20);
			builder.AddComponentParameter(21, "Class", "login-primary");
			builder.AddComponentParameter(22, "Variant", Variant.Filled);
			builder.AddComponentParameter(23, "Color", Color.Primary);
			builder.AddComponentParameter(24, "FullWidth", true);
			// On web the button becomes a link that opens in a new tab. Elsewhere the click goes
			// through the injected launcher.
			if (IsWeb)
			{
				builder.AddComponentParameter(25, "Href", Flow.DeepLink);
				builder.AddComponentParameter(26, "Target", "_blank");
			}
			else
			{
				builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenChannelAsync));
			}
			builder.AddComponentParameter(28, "StartIcon", OpenIcon);
			builder.AddAttribute(29, "ChildContent", openLabel);
			builder.CloseComponent();

			// On the first Waiting render `_qr` is still null, because `RefreshQr` only runs in
			// the following after-render pass.
			if (IsWeb && _qr != null)
			{
				builder.OpenElement(30, "div");
				builder.AddAttribute(31, "class", "whatsapp-qr");
				builder.AddAttribute(32, Scope);
				builder.OpenElement(33, "img");
				builder.AddAttribute(34, "src", _qr);
				builder.AddAttribute(35, "alt", "QR-код со ссылкой на переписку");
				builder.AddAttribute(36, Scope);
				builder.CloseElement();
				builder.AddMarkupContent(37, $"<span class=\"hint\" {Scope}>Или наведите камеру телефона</span>");
				builder.CloseElement();
			}

			builder.OpenElement(38, "div");
			builder.AddAttribute(39, "class", "whatsapp-key");
			builder.AddAttribute(40, Scope);
			builder.OpenElement(41, "span");
			builder.AddAttribute(42, "class", "hint");
			builder.AddAttribute(43, Scope);
			builder.AddContent(44, Flow.Channel.ManualHint);
			builder.CloseElement();
			builder.OpenElement(45, "code");
			builder.AddAttribute(46, Scope);
			// A null key is passed to `ManualText` as an empty string.
			builder.AddContent(47, Flow.Channel.ManualText(Flow.Key ?? string.Empty));
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(48, "div");
			builder.AddAttribute(49, "class", "whatsapp-waiting");
			builder.AddAttribute(50, Scope);
			builder.OpenComponent<MudProgressCircular>(51);
			builder.AddComponentParameter(52, "Indeterminate", true);
			builder.AddComponentParameter(53, "Size", Size.Small);
			builder.CloseComponent();
			builder.OpenElement(54, "span");
			builder.AddAttribute(55, Scope);
			builder.AddContent(56, Flow.Channel.WaitingHint);
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			// Reached for every phase other than Idle, Starting and Waiting, with `Flow.Error`
			// shown as the alert text.
			builder.AddMarkupContent(57, $"<div class=\"login-copy\" {Scope}><strong {Scope}>Не получилось</strong></div>");
			builder.OpenElement(58, "div");
			builder.AddAttribute(59, "class", "error");
			builder.AddAttribute(60, "role", "alert");
			builder.AddAttribute(61, Scope);
			builder.OpenComponent<MudIcon>(62);
			builder.AddComponentParameter(63, "Icon", ErrorIcon);
			builder.AddComponentParameter(64, "Size", Size.Small);
			builder.CloseComponent();
			builder.AddContent(65, Flow.Error);
			builder.CloseElement();

			RenderFragment restartLabel = label => label.AddContent(0, "Начать заново");
			builder.OpenComponent<MudButton>(66);
			builder.AddComponentParameter(67, "Class", "login-primary");
			builder.AddComponentParameter(68, "Variant", Variant.Filled);
			builder.AddComponentParameter(69, "Color", Color.Primary);
			builder.AddComponentParameter(70, "FullWidth", true);
			builder.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAsync));
			builder.AddAttribute(72, "ChildContent", restartLabel);
			builder.CloseComponent();
		}

		// The back button is rendered in every phase, outside the branches.
		RenderFragment backLabel = label => label.AddContent(0, "Другой способ входа");
		builder.OpenComponent<MudButton>(73);
		builder.AddComponentParameter(74, "Variant", Variant.Text);
		builder.AddComponentParameter(75, "FullWidth", true);
		builder.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
		builder.AddAttribute(77, "ChildContent", backLabel);
		builder.CloseComponent();

		builder.CloseElement();
	}
}
