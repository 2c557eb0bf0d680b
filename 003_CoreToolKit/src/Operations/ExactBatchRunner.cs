/*
 * Defines a dependency-ordered batch plan, records of per-step progress, and a runner that drives
 * the plan through a caller-supplied checkpoint store and executor. ExactBatchPlan freezes and
 * validates the steps, orders them topologically and hashes them into a fingerprint that the
 * caller must pass back to RunAsync. RunAsync holds a lease from the checkpoint and resumes from
 * any saved snapshot. For each step it saves an Unknown state before dispatch and the outcome
 * after, and each save advances the revision by exactly one. Steps already in Success are skipped,
 * so a rerun resumes the plan rather than repeating finished steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Operations
{
    /// <summary>Immutable command within an exact batch plan.</summary>
    public sealed class ExactBatchStep
    {
        public Guid CommandId { get; }
        public string Payload { get; }
        public IReadOnlyList<Guid> Dependencies { get; }

        /// <summary>
        /// Rejects an empty id, a null payload, and dependencies that are empty, point to the step
        /// itself or repeat. Whether the dependency ids exist is checked later by the plan.
        /// </summary>
        public ExactBatchStep(Guid commandId, string payload, IEnumerable<Guid> dependencies = null)
        {
            if (commandId == Guid.Empty) throw new ArgumentException("ExactBatchCommandIdentityRequired", nameof(commandId));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            Guid[] allDependencies = (dependencies ?? System.Linq.Enumerable.Empty<Guid>()).ToArray();
            if (allDependencies.Any(value => value == Guid.Empty || value == commandId) || allDependencies.Distinct().Count() != allDependencies.Length)
                throw new ArgumentException("ExactBatchDependenciesInvalid", nameof(dependencies));
            CommandId = commandId; Payload = payload; Dependencies = Array.AsReadOnly(allDependencies);
        }
    }

    /// <summary>Frozen exact batch plan with a deterministic confirmation fingerprint.</summary>
    public sealed class ExactBatchPlan
    {
        public Guid Id { get; }
        public IReadOnlyList<ExactBatchStep> Steps { get; }
        public string Fingerprint { get; }
        internal IReadOnlyList<ExactBatchStep> ExecutionOrder { get; }

        public ExactBatchPlan(Guid id, IEnumerable<ExactBatchStep> steps)
        {
            if (id == Guid.Empty) throw new ArgumentException("ExactBatchPlanIdentityRequired", nameof(id));
            if (steps == null) throw new ArgumentNullException(nameof(steps));
            ExactBatchStep[] frozenSteps = steps.ToArray();
            if (frozenSteps.Any(step => step == null) || frozenSteps.Select(step => step.CommandId).Distinct().Count() != frozenSteps.Length)
                throw new ArgumentException("ExactBatchCommandsInvalid", nameof(steps));
            // Sorting in the constructor makes unknown dependencies and cycles fail construction.
            // The fingerprint covers Steps in declared order, not ExecutionOrder.
            Id = id; Steps = Array.AsReadOnly(frozenSteps); ExecutionOrder = Sort(frozenSteps); Fingerprint = ComputeFingerprint();
        }

        /// <summary>
        /// Topological sort. waiting counts each step's unmet dependencies, and dependents maps
        /// each step to the steps that wait on it.
        /// </summary>
        private static IReadOnlyList<ExactBatchStep> Sort(ExactBatchStep[] steps)
        {
            Dictionary<Guid, ExactBatchStep> byId = steps.ToDictionary(step => step.CommandId);
            Dictionary<Guid, int> waiting = steps.ToDictionary(step => step.CommandId, step => step.Dependencies.Count);
            Dictionary<Guid, List<Guid>> dependents = steps.ToDictionary(step => step.CommandId, _ => new List<Guid>());
            foreach (ExactBatchStep step in steps)
                foreach (Guid dependency in step.Dependencies)
                {
                    if (!byId.ContainsKey(dependency)) throw new ArgumentException("ExactBatchDependencyUnknown", nameof(steps));
                    dependents[dependency].Add(step.CommandId);
                }
            // The queue is seeded in declared order, so independent steps keep their input order.
            // For example, A, then B depending on A, then C yields A, C, B.
            Queue<ExactBatchStep> ready = new Queue<ExactBatchStep>(steps.Where(step => waiting[step.CommandId] == 0));
            List<ExactBatchStep> ordered = new List<ExactBatchStep>(steps.Length);
            while (ready.Count > 0)
            {
                ExactBatchStep step = ready.Dequeue(); ordered.Add(step);
                foreach (Guid child in dependents[step.CommandId]) if (--waiting[child] == 0) ready.Enqueue(byId[child]);
            }
            // Steps on a cycle never reach a waiting count of zero, so fewer ordered steps than
            // inputs means a cycle.
            if (ordered.Count != steps.Length) throw new ArgumentException("ExactBatchDependencyCycle", nameof(steps));
            return ordered.AsReadOnly();
        }

        private string ComputeFingerprint()
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // A version tag, the plan id and the step count are hashed first, so two plans
                // with the same steps but different ids get different fingerprints.
                Append(hash, "exact-batch-v1"); Append(hash, Id.ToString("D"));
                Append(hash, Steps.Count.ToString(CultureInfo.InvariantCulture));
                foreach (ExactBatchStep step in Steps)
                {
                    Append(hash, step.CommandId.ToString("D")); Append(hash, step.Payload);
                    Append(hash, step.Dependencies.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (Guid dependency in step.Dependencies) Append(hash, dependency.ToString("D"));
                }
                // Yields 64 uppercase hex characters. RunAsync compares them ordinally, so letter
                // case matters to callers.
                return BitConverter.ToString(hash.GetHashAndReset()).Replace("-", "");
            }
        }

        private static void Append(IncrementalHash hash, string value)
        {
            // The encoder is built to throw on invalid input, so a payload with a lone surrogate
            // throws instead of being hashed with replacement characters.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(value);
            // Each value is prefixed with its byte length as four big-endian bytes, so "ab" then
            // "c" hashes differently from "a" then "bc".
            hash.AppendData(new[] { (byte)(bytes.Length >> 24), (byte)(bytes.Length >> 16), (byte)(bytes.Length >> 8), (byte)bytes.Length });
            hash.AppendData(bytes);
        }
    }

    /// <summary>
    /// Saved state of one step. Attempts goes up by one when the step is marked Unknown just before
    /// dispatch.
    /// </summary>
    public sealed class ExactBatchStepState
    {
        public Guid CommandId { get; }
        public ExactBatchState State { get; }
        public long Attempts { get; }
        public string Code { get; }
        public string Receipt { get; }
        public ExactBatchStepState(Guid commandId, ExactBatchState state, long attempts, string code = "", string receipt = null)
        {
            // Undefined enum values and negative attempts are rejected. A null code becomes empty,
            // while a null receipt stays null.
            if (commandId == Guid.Empty || !Enum.IsDefined(typeof(ExactBatchState), state) || attempts < 0) throw new ArgumentException("ExactBatchStateInvalid");
            CommandId = commandId; State = state; Attempts = attempts; Code = code ?? ""; Receipt = receipt;
        }
    }

    public sealed class ExactBatchOutcome
    {
        public ExactBatchState State { get; }
        public string Code { get; }
        public string Receipt { get; }
        public ExactBatchOutcome(ExactBatchState state, string code = "", string receipt = null)
        {
            // An executor may report any defined state except Pending. A Pending state would make
            // a dispatched step look untouched on the next run.
            if (state == ExactBatchState.Pending || !Enum.IsDefined(typeof(ExactBatchState), state)) throw new ArgumentException("ExactBatchOutcomeInvalid", nameof(state));
            State = state; Code = code ?? ""; Receipt = receipt;
        }
    }

    public sealed class ExactBatchSnapshot
    {
        public Guid PlanId { get; }
        public string Fingerprint { get; }
        public long Revision { get; }
        public IReadOnlyList<ExactBatchStepState> States { get; }
        public ExactBatchSnapshot(Guid planId, string fingerprint, long revision, IEnumerable<ExactBatchStepState> states)
        {
            // Rejects an empty plan id, a blank fingerprint, a negative revision or duplicate step
            // ids. It does not check which plan the ids belong to; RunAsync does that.
            if (planId == Guid.Empty || string.IsNullOrWhiteSpace(fingerprint) || revision < 0 || states == null) throw new ArgumentException("ExactBatchSnapshotInvalid");
            ExactBatchStepState[] values = states.ToArray();
            if (values.Any(state => state == null) || values.Select(state => state.CommandId).Distinct().Count() != values.Length)
                throw new ArgumentException("ExactBatchSnapshotInvalid");
            PlanId = planId; Fingerprint = fingerprint; Revision = revision; States = Array.AsReadOnly(values);
        }
    }

    public sealed class ExactBatchExecutionError
    {
        public Guid CommandId { get; }
        public Exception Exception { get; }
        internal ExactBatchExecutionError(Guid commandId, Exception exception) { CommandId = commandId; Exception = exception; }
    }

    public sealed class ExactBatchRunResult
    {
        public ExactBatchSnapshot Snapshot { get; }
        public IReadOnlyList<ExactBatchExecutionError> Errors { get; }
        internal ExactBatchRunResult(ExactBatchSnapshot snapshot, IEnumerable<ExactBatchExecutionError> errors)
        { Snapshot = snapshot; Errors = new ReadOnlyCollection<ExactBatchExecutionError>(errors.ToArray()); }
    }

    /// <summary>Runs an exact plan using UNKNOWN-before-dispatch and post-outcome checkpoints.</summary>
    public static class ExactBatchRunner
    {
        /// <summary>
        /// The returned snapshot lists states in the plan's declared step order. Errors holds one
        /// entry per executor failure in this run.
        /// </summary>
        public static async Task<ExactBatchRunResult> RunAsync(ExactBatchPlan plan, string confirmedFingerprint,
            IExactBatchCheckpoint checkpoint, IExactBatchExecutor executor, CancellationToken token = default)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (checkpoint == null) throw new ArgumentNullException(nameof(checkpoint));
            if (executor == null) throw new ArgumentNullException(nameof(executor));
            // The caller must pass the exact fingerprint that was shown for confirmation. Any
            // change to ids, payloads or dependencies makes this throw before anything is
            // dispatched.
            if (!string.Equals(plan.Fingerprint, confirmedFingerprint, StringComparison.Ordinal))
                throw new ArgumentException("ExactBatchConfirmationMismatch", nameof(confirmedFingerprint));
            token.ThrowIfCancellationRequested();
            using (IDisposable lease = await checkpoint.AcquireAsync(plan.Id, token).ConfigureAwait(false))
            {
                if (lease == null) throw new InvalidDataException("ExactBatchLeaseRequired");
                ExactBatchSnapshot existing = await checkpoint.ReadAsync(plan.Id, token).ConfigureAwait(false);
                HashSet<Guid> commandIds = new HashSet<Guid>(plan.Steps.Select(step => step.CommandId));
                // A stored snapshot must match this plan's id and fingerprint and name only its
                // steps. Otherwise the run stops rather than merge foreign state.
                if (existing != null && (existing.PlanId != plan.Id || existing.Fingerprint != plan.Fingerprint ||
                    existing.States.Any(state => !commandIds.Contains(state.CommandId)))) throw new InvalidDataException("ExactBatchCheckpointMismatch");
                Dictionary<Guid, ExactBatchStepState> states = plan.Steps.ToDictionary(step => step.CommandId,
                    step => new ExactBatchStepState(step.CommandId, ExactBatchState.Pending, 0));
                // Saved states overwrite the Pending defaults, so steps missing from the snapshot
                // start as Pending with zero attempts.
                if (existing != null) foreach (ExactBatchStepState state in existing.States) states[state.CommandId] = state;
                long revision = existing?.Revision ?? 0;
                List<ExactBatchExecutionError> errors = new List<ExactBatchExecutionError>();
                // Every state change goes through Save. It passes the expected revision and
                // requires the store to return exactly one more (5 in, 6 out). The local map and
                // revision change only after that check.
                async Task Save(ExactBatchStepState state)
                {
                    // CancellationToken.None lets a cancellation request leave a state write
                    // uninterrupted. Cancellation is checked between steps instead.
                    long saved = await checkpoint.SaveAsync(plan.Id, plan.Fingerprint, state, revision, CancellationToken.None).ConfigureAwait(false);
                    if (saved != checked(revision + 1)) throw new InvalidDataException("ExactBatchCheckpointRevisionMismatch");
                    states[state.CommandId] = state; revision = saved;
                }
                // ExecutionOrder is topological, so every dependency has already been handled in
                // this run by the time its dependents are reached.
                foreach (ExactBatchStep step in plan.ExecutionOrder)
                {
                    ExactBatchStepState previous = states[step.CommandId];
                    if (previous.State == ExactBatchState.Success) continue;
                    if (token.IsCancellationRequested) break;
                    // Any dependency not in Success marks this step Blocked with its attempts
                    // unchanged. The block then passes on to this step's own dependents.
                    if (step.Dependencies.Any(id => states[id].State != ExactBatchState.Success))
                    {
                        await Save(new ExactBatchStepState(step.CommandId, ExactBatchState.Blocked, previous.Attempts, "ExactBatchDependencyIncomplete")).ConfigureAwait(false);
                        continue;
                    }
                    // The step is saved as Unknown, with attempts raised by one, before the
                    // executor runs, so an interrupted dispatch leaves a record that it may have
                    // run. The previous receipt is carried along.
                    ExactBatchStepState attempt = new ExactBatchStepState(step.CommandId, ExactBatchState.Unknown,
                        checked(previous.Attempts + 1), "ExactBatchDispatching", previous.Receipt);
                    await Save(attempt).ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                    {
                        // A step that was already Unknown from an earlier run may have executed,
                        // so it stays Unknown rather than being marked Cancelled.
                        if (previous.State == ExactBatchState.Unknown)
                            break;
                        // For a step not dispatched before, the Unknown record is replaced by
                        // Cancelled with the attempt count restored, for example 2 rather than 3.
                        await Save(new ExactBatchStepState(step.CommandId, ExactBatchState.Cancelled, previous.Attempts,
                            "ExactBatchCancelled")).ConfigureAwait(false);
                        break;
                    }
                    ExactBatchOutcome outcome;
                    try
                    {
                        // The second argument tells the executor that the previous run left this
                        // step Unknown, so the command may already have taken effect.
                        outcome = await executor.ExecuteAsync(step, previous.State == ExactBatchState.Unknown, token).ConfigureAwait(false);
                        if (outcome == null) throw new InvalidDataException("ExactBatchOutcomeMissing");
                    }
                    catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException) &&
                               !(ex is AccessViolationException) && !(ex is ThreadAbortException))
                    {
                        // Executor exceptions, including a null outcome and cancellation, go into
                        // Errors and leave the step Unknown instead of ending the run. The
                        // excluded exception types propagate.
                        errors.Add(new ExactBatchExecutionError(step.CommandId, ex));
                        outcome = new ExactBatchOutcome(ExactBatchState.Unknown,
                            ex is OperationCanceledException ? "ExactBatchExecutionInterrupted" : "ExactBatchExecutionUnknown");
                    }
                    // The final state keeps the raised attempt count, and the executor's code and
                    // receipt replace the dispatching placeholder.
                    await Save(new ExactBatchStepState(step.CommandId, outcome.State, attempt.Attempts, outcome.Code, outcome.Receipt)).ConfigureAwait(false);
                }
                // After cancellation, steps still Pending are marked Cancelled with zero attempts.
                // Steps in any other state keep what was saved.
                if (token.IsCancellationRequested)
                    foreach (ExactBatchStep step in plan.Steps) if (states[step.CommandId].State == ExactBatchState.Pending)
                            await Save(new ExactBatchStepState(step.CommandId, ExactBatchState.Cancelled, 0, "ExactBatchCancelled")).ConfigureAwait(false);
                return new ExactBatchRunResult(new ExactBatchSnapshot(plan.Id, plan.Fingerprint, revision,
                    plan.Steps.Select(step => states[step.CommandId])), errors);
            }
        }
    }
}
