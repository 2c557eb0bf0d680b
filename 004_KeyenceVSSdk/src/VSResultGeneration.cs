/*
 * Value object that selects which result generation to lock. There are two valid forms: recent,
 * which is the pair (-1, -1), and history, where both conditionId and prior are 0 or more. Every
 * other pair fails IsValid. Equality and hashing come from the two overrides, which
 * ValueObjectBase uses. ToLockResultRequest does not consult IsValid, so any pair that is not
 * recent, even an invalid one, is sent as a History request.
 */
using Keyence.VSSdk.Comm.Domain;
using Keyence.VSSdk.Framework;

namespace Keyence.VSSdk
{
    /// <summary>
    /// 結果世代に基づく結果保持の取り扱いを行う。
    /// </summary>
    /// <remarks>
    /// Vision Masterの仕様を踏襲し、保持履歴が32個あることを前提とする。
    /// </remarks>
    public class VSResultGeneration : ValueObjectBase<VSResultGeneration>
    {
        /// <summary>
        /// 直近を表す条件ID。
        /// </summary>
        private const int RECENT_CONDITION_ID = -1;

        /// <summary>
        /// 直近を表す世代。
        /// </summary>
        private const int RECENT_PRIOR = -1;

        /// <summary>
        /// 最大履歴条件個数。
        /// </summary>
        private const int MAX_HISTORY_CONDITION_NUM = 32;

        /// <summary>
        /// 指定した世代に対応する条件ID。
        /// </summary>
        private int _historyConditionId = RECENT_CONDITION_ID;

        /// <summary>
        /// 指定した条件履歴における世代。
        /// </summary>
        private int _historyPrior = RECENT_PRIOR;

        /// <summary>
        /// 直近の結果を取得する結果世代情報を生成する。（世代は-1を返す）
        /// </summary>
        public static readonly VSResultGeneration Recent = new VSResultGeneration();

        /// <summary>
        /// 直近の結果を取得する結果世代情報を生成する。
        /// </summary>
        public VSResultGeneration()
        {
        }

        /// <summary>
        /// 指定した世代の結果を取得する結果世代情報を生成する。
        /// </summary>
        /// <param name="conditionId">条件ID</param>
        /// <param name="prior">指定位置</param>
        public VSResultGeneration(int conditionId, int prior)
        {
            // No range check is done here; for example, (-1, 0) or (5, -1) builds an instance that
            // is neither recent nor history.
            _historyConditionId = conditionId;
            _historyPrior = prior;
        }

        /// <summary>
        /// VS結果世代指定に適切な値であるかを確認する。
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // 直近を表す条件も履歴を表す条件もNGの場合はfalseを返却する
            return IsRecent() || IsHistory();
        }

        /// <summary>
        /// VS結果世代の情報をVision Domainが必要とするリクエストデータに詰める。
        /// </summary>
        internal LockResultRequest ToLockResultRequest()
        {
            // Recentか過去履歴保持かをチェックしてLockResultRequestを返す
            if (IsRecent())
            {
                // Recent takes priority, so IsHistory is never consulted for the (-1, -1) pair.
                return LockResultRequest.Recent();
            }
            return LockResultRequest.History(_historyConditionId, _historyPrior);
        }

        /// <summary>
        /// 直近が指定された結果世代情報であるかを確認する。
        /// </summary>
        /// <returns></returns>
        public bool IsRecent()
        {
            // 条件番号と世代がRecent定数に設定された値と同じならばtrueを返す
            return (_historyConditionId == RECENT_CONDITION_ID) && (_historyPrior == RECENT_PRIOR);
        }

        /// <summary>
        /// 条件履歴が指定された結果世代情報であるかを確認する。
        /// </summary>
        /// <returns></returns>
        public bool IsHistory()
        {
            // 履歴保持条件番号が0以上、かつ、世代が0以上の場合はtrueを返す
            return (0 <= _historyConditionId) && !(0 > _historyPrior);
        }

        /// <summary>
        /// 現在のインスタンスのハッシュコードを計算する
        /// </summary>
        protected override int GetHashCodeCore()
        {
            // 直近ならばハッシュコードは-1
            if (IsRecent())
            {
                // Recent hashes to -1; other pairs fall through to prior*32+conditionId. For
                // example, prior 2 and condition 3 give 67. Valid histories hash to distinct
                // values while conditionId stays in 0..31.
                return RECENT_CONDITION_ID;
            }

            // 条件IDが等しくならないように、条件ID候補数(32)を掛け算してからconditionIdを足す
            return _historyPrior * MAX_HISTORY_CONDITION_NUM + _historyConditionId;
        }

        /// <summary>
        /// 同じ値を保持しているかどうかの比較
        /// </summary>
        /// <param name="other">引数</param>
        protected override bool EqualsCore(VSResultGeneration other)
        {
            // Compares the raw fields, so two instances holding the same invalid pair are equal
            // too, and Recent equals any (-1, -1) instance.
            return (_historyConditionId == other._historyConditionId) && (_historyPrior == other._historyPrior);
        }
    }
}
