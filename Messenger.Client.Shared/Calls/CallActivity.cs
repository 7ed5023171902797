using System.Threading;

namespace Messenger.Client.Shared.Calls;

/// <summary>
/// Общая занятость звонковой подсистемы: в каждый момент ею владеет не более одной активности.
/// Захват — <see cref="TryClaim"/>, освобождение — <see cref="Release"/> той же активностью.
/// </summary>
public sealed class CallActivity
{
    private readonly Lock _gate = new();
    private CallActivityKind? _owner;

    public CallActivityKind? Current
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _owner;
        }
    }

    public bool TryClaim(CallActivityKind kind)
    {
        using var _ = _gate.EnterScope();
        // First claim wins; a second claim fails, even for the same kind, until Release.
        if (_owner is not null)
            return false;
        _owner = kind;
        return true;
    }

    public void Release(CallActivityKind kind)
    {
        using var _ = _gate.EnterScope();
        // Release by a kind that does not own the lock is ignored, so a stale owner cannot free
        // another's claim.
        if (_owner == kind)
            _owner = null;
    }
}
