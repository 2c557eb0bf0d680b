using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Windows;
using VsSimulatorDiag.Domain;
using VsSimulatorDiag.Services;

namespace VsSimulatorDiag;

partial class MainWindow
{
    /// <summary>
    /// Wraps a non-empty value, e.g. "S" becomes " (S)"; null or empty gives "".
    /// </summary>
    internal static string Point(string? s) => string.IsNullOrEmpty(s) ? "" : " (" + s + ")";
    /// <summary>
    /// Distinct identified images over lot size, e.g. "12 / 40". Passages without a path are not
    /// counted.
    /// </summary>
    internal static string Traffic(TrialData? run) => run is null ? "—" :
        $"{run.Results.Where(p => p.Path is not null).DistinctBy(p => p.Path).Count()} / {run.Images.Count}";

    /// <summary>
    /// Fige les passages d’un essai avant un export en tâche de fond.
    /// </summary>
    internal static TrialData? SnapshotTools(TrialData? run) => run is null ? null
        : run with { Results = [.. run.Results] };
}
