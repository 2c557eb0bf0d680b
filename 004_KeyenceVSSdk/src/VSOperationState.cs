/*
 * Immutable snapshot of the processing mode and the edit privilege, both fixed at construction by
 * code in this assembly.
 */
namespace Keyence.VSSdk
{
    // public可 Vision Masterの状態ストアの現在の処理状態設定
    public class VSOperationState
    {
        // 処理モード
        // Vision Masterの状態コードに対応する処理モードを表現
        public VSOperationMode Mode { get; }

        // 編集権限
        // Vision Masterの編集権限状態を表現
        public VSEditPrivilege EditPrivilege { get; }

        internal VSOperationState(
            VSOperationMode mode,
            VSEditPrivilege editPrivilege)
        {
            Mode = mode;
            EditPrivilege = editPrivilege;
        }
    }
}
