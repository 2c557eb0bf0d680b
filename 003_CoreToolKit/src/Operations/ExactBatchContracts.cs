using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Operations
{
    public enum ExactBatchState
    {
        Pending,
        Success,
        Blocked,
        Unknown,
        Cancelled
    }

    /// <summary>Stockage des points de reprise d'un lot exact, fourni par l'appelant.</summary>
    public interface IExactBatchCheckpoint
    {
        Task<IDisposable> AcquireAsync(Guid planId, CancellationToken token);
        Task<ExactBatchSnapshot> ReadAsync(Guid planId, CancellationToken token);
        Task<long> SaveAsync(Guid planId, string fingerprint, ExactBatchStepState state, long expectedRevision, CancellationToken token);
    }

    /// <summary>Exécute une commande d'un lot exact, fourni par l'appelant.</summary>
    public interface IExactBatchExecutor
    {
        Task<ExactBatchOutcome> ExecuteAsync(ExactBatchStep step, bool mayAlreadyHaveRun, CancellationToken token);
    }
}
