using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.Mqtt.Abstractions
{
    /// <summary>
    /// Provides time-related utilities using the underlying operating system clock and task scheduler.
    /// </summary>
    public sealed class SystemTimeProvider : ITimeProvider
    {
        /// <summary>
        /// Gets the current date and time expressed in Coordinated Universal Time (UTC) offset format.
        /// </summary>
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        /// <summary>
        /// Asynchronously suspends execution for the specified time duration.
        /// </summary>
        /// <param name="delay">The duration to wait before completing the task.</param>
        /// <param name="ct">The cancellation token to observe while waiting.</param>
        /// <returns>A task that represents the asynchronous delay operation.</returns>
        public Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
    }
}
