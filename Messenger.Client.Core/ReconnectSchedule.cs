using Microsoft.AspNetCore.SignalR.Client;

namespace Messenger.Client.Core
{
    /// <summary>Расписание переподключения: после обрыва клиент возвращается сам, без действий человека.
    /// <para>
    /// Первая попытка — сразу, дальше паузы растягиваются, со случайным разбросом. Окно — минута:
    /// после него попытки прекращаются.</para>
    /// </summary>
    public sealed class ReconnectSchedule : IRetryPolicy
    {
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

        private readonly Func<double> _random;

        public ReconnectSchedule() : this(Random.Shared.NextDouble) { }

        /// <summary>
        /// The random source is injectable so the spread can be fixed to known values.
        /// </summary>
        internal ReconnectSchedule(Func<double> random) => _random = random;

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            var elapsed = retryContext.ElapsedTime;
            // Returning null tells SignalR to stop reconnecting once a minute has passed since the
            // drop.
            if (elapsed >= Window) return null;
            // The first retry is immediate; later delays grow with elapsed time: 1 s under 10 s, 2
            // s under 30 s, 5 s after.
            if (retryContext.PreviousRetryCount == 0) return TimeSpan.Zero;

            // With a random value of 0.5 and 12 s elapsed, the delay is 2 × 1.0 = 2 s.
            var seconds = elapsed < TimeSpan.FromSeconds(10) ? 1
                        : elapsed < TimeSpan.FromSeconds(30) ? 2
                        : 5;
            // 0.8x…1.2x — плюс-минус 20% разброса.
            return TimeSpan.FromSeconds(seconds * (0.8 + 0.4 * _random()));
        }
    }
}
