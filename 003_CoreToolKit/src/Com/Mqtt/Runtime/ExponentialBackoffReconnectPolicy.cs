using System;
using CoreToolKit.Com.Mqtt.Abstractions;

namespace CoreToolKit.Com.Mqtt.Runtime
{
    /// <summary>
    /// Implements an exponential backoff retry strategy with jitter to calculate reconnection delays.
    /// </summary>
    public sealed class ExponentialBackoffReconnectPolicy : IReconnectPolicy
    {
        private readonly TimeSpan _minDelay;
        private readonly TimeSpan _maxDelay;
        private readonly double _multiplier;
        private readonly double _jitterFactor;
        private readonly Random _random = new Random();
        private int _attempt;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExponentialBackoffReconnectPolicy"/> class.
        /// </summary>
        /// <param name="minDelay">The minimum delay for the first retry attempt. Defaults to 500ms if not supplied.</param>
        /// <param name="maxDelay">The upper bound limit for delay calculations. Defaults to 30s if not supplied.</param>
        /// <param name="multiplier">The exponential power factor multiplier applied per attempt.</param>
        /// <param name="jitterFactor">The maximum variable random jitter variance factor (0.0 to 1.0).</param>
        public ExponentialBackoffReconnectPolicy(
            TimeSpan? minDelay = null,
            TimeSpan? maxDelay = null,
            double multiplier = 2.0,
            double jitterFactor = 0.2)
        {
            _minDelay = minDelay ?? TimeSpan.FromMilliseconds(500);
            _maxDelay = maxDelay ?? TimeSpan.FromSeconds(30);
            _multiplier = multiplier;
            _jitterFactor = jitterFactor;
        }

        /// <summary>
        /// Calculates and returns the next wait delay based on current attempt progress and increments the internal counter.
        /// </summary>
        /// <returns>The computed wait interval for the next connection attempt.</returns>
        public TimeSpan GetNextDelay()
        {
            // The post-increment makes the first call use exponent 0. With the defaults (500 ms,
            // x2) the base delays are 500, 1000, 2000, 4000, 8000, 16000 ms, then 30000 ms from
            // the seventh call on, because 32000 is capped. Pow may grow to infinity; Min still
            // caps it.
            var basicDelay = TimeSpan.FromMilliseconds(
                Math.Min(
                    _minDelay.TotalMilliseconds * Math.Pow(_multiplier, _attempt++),
                    _maxDelay.TotalMilliseconds
                )
            );

            var jitter = basicDelay.TotalMilliseconds * _jitterFactor;
            // The offset is uniform in [-jitter, +jitter). With 0.2 and a 1000 ms base, the result
            // falls between 800 and 1200 ms.
            var randomizer = (_random.NextDouble() * 2.0 - 1.0) * jitter;

            // A jitterFactor above 1.0 could push the sum below zero, so it is clamped to a zero
            // delay.
            return TimeSpan.FromMilliseconds(Math.Max(0, basicDelay.TotalMilliseconds + randomizer));
        }

        /// <summary>
        /// Resets the attempt counter so the next delay starts again from the minimum delay.
        /// </summary>
        public void Reset()
        {
            // The next GetNextDelay call then returns minDelay, with jitter applied.
            _attempt = 0;
        }
    }
}
