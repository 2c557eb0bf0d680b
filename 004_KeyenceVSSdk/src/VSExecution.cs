/*
 * Forwards trigger, terminal command, retest-mode and simulation requests to a VisionDomain and
 * turns its replies into public status types. Reinitialize swaps the domain and ResultTracker
 * together, so each call uses whichever pair is current. Every public method first checks for a
 * missing domain and then returns a neutral value (Rejected, an empty response or list, or Failed)
 * instead of calling it. A successful RunRetest step is the only path here that pushes a new
 * result to the tracker's subscribers.
 */
namespace Keyence.VSSdk;

using System.Collections.Generic;
using System.Linq;
using Keyence.VSSdk.Framework;
using Keyence.VSSdk.Infrastructure;

/// <summary>
/// Hook for execution control (trigger, command, retest).
/// Holds a direct reference to VisionDomain.
/// </summary>
public class VSExecution
{
    private Comm.Domain.VisionDomain? _visionDomain;
    private Infrastructure.ResultTracker? _resultTracker;

    internal VSExecution(Comm.Domain.VisionDomain? visionDomain, Infrastructure.ResultTracker? resultTracker)
    {
        _visionDomain = visionDomain;
        _resultTracker = resultTracker;
    }

    /// <summary>
    /// Replaces both references together so later calls reach the new connection; this class holds
    /// no other state.
    /// </summary>
    internal void Reinitialize(Comm.Domain.VisionDomain? newVisionDomain, Infrastructure.ResultTracker? newResultTracker)
    {
        _visionDomain = newVisionDomain;
        _resultTracker = newResultTracker;
    }

    public VSTriggerStatus Trigger(VSTriggerId triggerId = VSTriggerId.All)
    {
        // VSTriggerId.All, the default, has no arm in ToTargetId, so it becomes null and is passed
        // to RequestTrigger as the target.
        var targetId = ToTargetId(triggerId);
        // A missing domain counts as not accepted, so Trigger returns Rejected.
        var accepted = _visionDomain?.RequestTrigger(targetId) ?? false;
        return accepted ? VSTriggerStatus.Accepted : VSTriggerStatus.Rejected;
    }

    private static string? ToTargetId(VSTriggerId triggerId)
    {
        // Id1 maps to "ID1" and so on through Id8; any other value, including All, yields null.
        return triggerId switch
        {
            VSTriggerId.Id1 => "ID1",
            VSTriggerId.Id2 => "ID2",
            VSTriggerId.Id3 => "ID3",
            VSTriggerId.Id4 => "ID4",
            VSTriggerId.Id5 => "ID5",
            VSTriggerId.Id6 => "ID6",
            VSTriggerId.Id7 => "ID7",
            VSTriggerId.Id8 => "ID8",
            _ => null
        };
    }

    public VSCommandResponse RunCommand(VSCommandRequest request)
    {
        if (_visionDomain == null)
        {
            return new VSCommandResponse(string.Empty);
        }
        // A null reply from the domain is replaced by an empty string before the response is
        // built.
        var response = _visionDomain.RunCommand(request.Command);
        return new VSCommandResponse(response ?? string.Empty);
    }

    public VSEditStatus EnterRetestMode()
    {
        if (_visionDomain == null)
        {
            return VSEditStatus.Failed;
        }
        // The raw reply is parsed and then converted to the public edit status; LeaveRetestMode
        // follows the same path.
        return _visionDomain.EnterRetestMode().Parse().ToEditStatus();
    }

    public VSEditStatus LeaveRetestMode()
    {
        if (_visionDomain == null)
        {
            return VSEditStatus.Failed;
        }
        return _visionDomain.LeaveRetestMode().Parse().ToEditStatus();
    }

    /// <summary>
    /// Query available simulation images for a task.
    /// </summary>
    public IReadOnlyList<VSMnemonic> GetSimulationImageList(
        VSTaskId? taskId = null,
        VSThreadId? threadId = null,
        VSSimulationOption? option = null)
    {
        if (_visionDomain == null)
        {
            return new List<VSMnemonic>();
        }

        // The thread default is resolved after the task default, so it follows the chosen task;
        // for example, a null threadId with task 2 gets task 2's default thread.
        taskId ??= VSTaskId.MainTask;
        threadId ??= VSThreadId.DefaultThread(taskId);
        // With no option, LumiTrax images are not requested.
        var isSimulateLumiTrax = option != null && option.IsSimulateLumiTrax;

        var list = _visionDomain.GetSimulationImageList(taskId.Index, threadId.ThreadIndex, isSimulateLumiTrax);
        return list.Select(m => new VSMnemonic(m)).ToList();
    }

    /// <summary>
    /// Execute a simulation (retest) with an image configuration file.
    /// </summary>
    public VSSimulationStatus RunRetest(
        VSRemoteFilePath imageConfigPath,
        VSTaskId? taskId = null,
        VSThreadId? threadId = null)
    {
        if (_visionDomain == null)
        {
            return VSSimulationStatus.Failed;
        }

        // The same defaults as GetSimulationImageList: main task, then that task's default thread.
        taskId ??= VSTaskId.MainTask;
        threadId ??= VSThreadId.DefaultThread(taskId);

        // Set the image config path
        _visionDomain.SetSimulationImages(imageConfigPath?.ToFullPath() ?? string.Empty);

        // Execute one step
        var (commStatus, isSucceeded, _) = _visionDomain.StepExecute(taskId.Index, threadId.ThreadIndex);

        // BadRequest and ServiceUnavailable map to InvalidParameter and NotAvailable. An Ok reply
        // is reported as Success only when the step itself succeeded.
        switch (commStatus)
        {
            case Comm.Data.CommResponseCode.BadRequest:
                return VSSimulationStatus.InvalidParameter;
            case Comm.Data.CommResponseCode.ServiceUnavailable:
                return VSSimulationStatus.NotAvailable;
            case Comm.Data.CommResponseCode.Ok:
                // An Ok reply with a failed step aborts the step and reports Failed without
                // notifying subscribers.
                if (!isSucceeded)
                {
                    _visionDomain.StepExecuteAbort();
                    return VSSimulationStatus.Failed;
                }
                // Passes false to NotifySubscribers, whereas VSResultAccess.Refresh passes true.
                _resultTracker?.NotifySubscribers(false);
                return VSSimulationStatus.Success;
            // Any other response code reports Failed without aborting the step.
            default:
                return VSSimulationStatus.Failed;
        }
    }

}
