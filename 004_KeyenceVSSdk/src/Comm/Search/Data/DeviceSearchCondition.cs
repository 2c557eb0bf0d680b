using System;

namespace Keyence.VSSdk.Comm.Search.Data
{
    internal class DeviceSearchCondition
    {
        public DeviceSearchCondition(TimeSpan timeout)
        {
            Timeout = timeout;
        }

        /// <summary>
        /// How long answers are collected.
        /// </summary>
        public TimeSpan Timeout { get; }
    }
}
