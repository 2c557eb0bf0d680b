/*
 * Classifies inspection verdicts by comparing an expected OK/NG reference with the after verdict,
 * then carries that status through per-tool rows, per-image rows and per-criterion statistics.
 * Judge returns a French status string that stays the key; Label turns it into localized text and
 * Gap flags the two mismatch kinds. InspectionRow also flags a gap when any of its tool rows has
 * one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VsSimulatorDiag.Resources;

namespace VsSimulatorDiag.Domain;

internal static class Judge
{
	internal const string FalseAccept = "Fausse acceptation";
	internal const string FalseReject = "Faux rejet";

	/// <summary>
	/// A null or unknown reference, or an actual verdict other than OK or NG, gives "Non évalué".
	/// </summary>
	internal static string Compare(string? reference, string? actual) => reference switch
	{
		"NG" when actual == "OK" => FalseAccept,
		"OK" when actual == "NG" => FalseReject,
		"OK" or "NG" when actual == reference => "Accord",
		_ => "Non évalué",
	};

	internal static bool Gap(string? status) => status is FalseAccept or FalseReject;

	// Localized label; the raw French status stays the key.
	internal static string Label(string? status, CultureInfo? culture = null) => status switch
	{
		FalseAccept => ResDiagnostic.Get("FalseAccept", culture),
		FalseReject => ResDiagnostic.Get("FalseReject", culture),
		"Accord" => ResDiagnostic.Get("Agreement", culture),
		_ => ResDiagnostic.Get("NotEvaluated", culture),
	};
}

internal sealed record TagRow(string Number, string Criterion, string Expected, string? A, string? B,
	double? ScoreA, double? ScoreB, bool SameMeasure = true)
{
	/// <summary>
	/// Null unless both scores exist and SameMeasure holds; for example, A 0.8 and B 0.5 give -0.3.
	/// </summary>
	public double? Delta => SameMeasure && ScoreB.HasValue && ScoreA.HasValue ? ScoreB - ScoreA : null;
	public string Comparison => Judge.Compare(Expected, B);
	public string ComparisonLabel => Judge.Label(Comparison);
	public bool HasGap => Judge.Gap(Comparison);
}

internal sealed record InspectionRow(SourceImage Source, string TagKey, string? Photo, string? Expected,
	Passage? Before, Passage? After, List<TagRow> Tools, string? SelectedTool)
{
	public string File => Source.Path;
	public IReadOnlyList<string> Labels { get; init; } = [];
	public string LabelText => string.Join(", ", Labels);
	public string? A => Before?.Verdict;
	public string? B => After?.Verdict;
	public string Comparison => Judge.Compare(Expected, B);
	public string ComparisonLabel => Judge.Label(Comparison);
	public bool HasGap => Judge.Gap(Comparison) || Tools.Any(t => Judge.Gap(t.Comparison));

	public string ToolAlert => Tools.Any(t => Judge.Gap(t.Comparison))
		? ResDiagnostic.Divergence
		: "";
	public double? ScoreA => Before?.Tools.GetValueOrDefault(SelectedTool ?? "")?.Score;
	public double? ScoreB => After?.Tools.GetValueOrDefault(SelectedTool ?? "")?.Score;
	/// <summary>
	/// Taken from the first tool row whose Number equals SelectedTool, or null if no row matches.
	/// </summary>
	public double? Delta => Tools.FirstOrDefault(t => t.Number == SelectedTool)?.Delta;
}

internal sealed record Statistic(string Number, string Criterion, int Evaluated, int Accept, int Reject)
{
	public int Gaps => Accept + Reject;
	/// <summary>
	/// Null when Evaluated is zero; for example, 2 accepts and 1 reject over 12 evaluated give
	/// 0.25.
	/// </summary>
	public double? Rate => Evaluated == 0 ? null : (double)Gaps / Evaluated;
}
