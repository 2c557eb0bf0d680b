/*
 * Selects which inspection result to lock. Recent carries an empty target and -1, while History
 * carries a history-condition path plus a prior value. It is a plain class with its own value
 * equality over both fields.
 */
using System;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class LockResultRequest
    {
        public string HistoryTarget { get; }
        public int HistoryPrior { get; }

        private LockResultRequest(string historyTarget, int historyPrior)
        {
            HistoryTarget = historyTarget;
            HistoryPrior = historyPrior;
        }

        public static LockResultRequest Recent()
        {
            return new LockResultRequest("", -1);
        }

        public static LockResultRequest History(int historyConditionId, int historyPrior)
        {
            // For example, History(3, 2) gives the target "Task[0000].Input.History[3]" with prior
            // 2.
            string historyTarget = String.Format("Task[0000].Input.History[{0}]", historyConditionId);
            return new LockResultRequest(historyTarget, historyPrior);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is LockResultRequest))
            {
                return false;
            }

            LockResultRequest castedObj = (LockResultRequest)obj;
            return (HistoryTarget == castedObj.HistoryTarget) &&
                (HistoryPrior == castedObj.HistoryPrior);
        }

        public override int GetHashCode()
        {
            // A null target hashes as 0 and is XORed with the prior value.
            return (HistoryTarget != null ? HistoryTarget.GetHashCode() : 0) ^ HistoryPrior;
        }
    }
}
