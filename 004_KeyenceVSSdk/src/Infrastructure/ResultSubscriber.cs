/*
 * Pairs a result callback with the last original revision it was shown, so one subscriber is not
 * called twice in a row for the same revision.
 */
using System;

namespace Keyence.VSSdk.Infrastructure
{
    internal class ResultSubscriber
    {
        public Action<VSResult> Callback;

        private long? _lastOriginalRevision;

        public ResultSubscriber(Action<VSResult> callback)
        {
            Callback = callback;
        }

        /// <summary>
        /// Records the revision as a side effect: revisions 5, 5 return true then false; 5, 6, 5
        /// return true each time.
        /// </summary>
        public bool ShouldNotify(long originalRevision)
        {
            if (_lastOriginalRevision.HasValue && _lastOriginalRevision.Value == originalRevision)
            {
                return false;
            }

            _lastOriginalRevision = originalRevision;
            return true;
        }

        public void Call(VSResult result)
        {
            Callback(result);
        }
    }
}
