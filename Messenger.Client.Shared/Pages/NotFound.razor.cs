using Messenger.Client.Shared.Components;
using Microsoft.AspNetCore.Components;

namespace Messenger.Client.Shared.Pages;

public partial class NotFound : ComponentBase { }
