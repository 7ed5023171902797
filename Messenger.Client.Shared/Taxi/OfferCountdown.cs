/*
 * Tracks one taxi offer against an injected clock, giving the time left until expiry and the
 * fraction of its window that has passed; Start replaces the offer and Stop clears it.
 */
using Messenger.Taxi.Contracts;

namespace Messenger.Client.Shared.Taxi;

public sealed class OfferCountdown
{
    TimeProvider _timeProvider;
    TaxiOfferDto? _offer;

    public OfferCountdown(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public TaxiOfferDto? Offer => _offer;

    public void Start(TaxiOfferDto? offer) => _offer = offer;

    public void Stop() => _offer = null;

    public TimeSpan Remaining
    {
        get
        {
            if (_offer is null)
            {
                return TimeSpan.Zero;
            }
            var remaining = _offer.ExpiresAt - _timeProvider.GetUtcNow();
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Rounds up, so 0.2 seconds left gives 1, and only an expired or absent offer gives 0.
    /// </summary>
    public int RemainingSeconds => (int)Math.Ceiling(Remaining.TotalSeconds);

    public double Elapsed
    {
        get
        {
            if (_offer is null)
            {
                return 0;
            }
            var total = _offer.ExpiresAt - _offer.OfferedAt;
            // A zero or negative window counts as fully elapsed, which also avoids dividing by
            // zero.
            if (total <= TimeSpan.Zero)
            {
                return 1;
            }
            var fraction = (_timeProvider.GetUtcNow() - _offer.OfferedAt) / total;
            return Math.Clamp(fraction, 0.0, 1.0);
        }
    }
}
