/*
 * Holds one program tool's available verdict and score fields and the user's pick among them, and
 * turns that pick into a ToolSpec. Restore fills the pick from an active spec or a saved choice,
 * falling back to default fields. SelectMeasure keeps one primary Score plus duplicate-free
 * AdditionalScores.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using VsSimulatorDiag.Domain;

namespace VsSimulatorDiag.Services;

sealed record SavedToolChoice(
    string Type, string Name, string Alias, string Verdict, string Score,
    List<string>? AdditionalScores = null);

sealed class ToolChoice(string package, string number, string type)
{
    public string Package { get; } = package;
    public string Number { get; } = number;
    public string Type { get; } = type;
    public string Name { get; set; } = type;
    /// <summary>
    /// Fields marked JsonIgnore hold only the current pick; the available fields and identity are
    /// serialized.
    /// </summary>
    [JsonIgnore] public string Alias { get; set; } = "";
    [JsonIgnore] public bool Selected { get; set; }
    [JsonIgnore] public string Verdict { get; set; } = "";
    [JsonIgnore] public string Score { get; set; } = "";
    [JsonIgnore] public List<string> AdditionalScores { get; } = [];
    public List<string> Verdicts { get; init; } = [""];
    public List<string> Scores { get; init; } = [""];
    public List<string> Others { get; init; } = [];
    /// <summary>
    /// A tool is selectable only when it offers some field beyond the first entry of either list.
    /// </summary>
    [JsonIgnore] public bool CanSelect => Verdicts.Count > 1 || Scores.Count > 1;
    /// <summary>
    /// A blank alias falls back to Name; a non-blank one is trimmed.
    /// </summary>
    public ToolSpec Spec() => new() {
        Number = Number, Criterion = string.IsNullOrWhiteSpace(Alias) ? Name : Alias.Trim(),
        VerdictField = Verdict, ScoreField = Score, AdditionalScores = [.. AdditionalScores] };

    internal void SelectMeasure(string field, bool include)
    {
        if (include)
        {
            if (Score.Length == 0) Score = field;
            else if (Score != field && !AdditionalScores.Contains(field)) AdditionalScores.Add(field);
            return;
        }
        // Removing the primary promotes the first additional one; for example Score Level with
        // Match extra, excluding Level leaves Score Match and no extras.
        if (Score == field)
        {
            Score = AdditionalScores.FirstOrDefault() ?? "";
            AdditionalScores.Remove(Score);
        }
        else AdditionalScores.Remove(field);
    }

    internal void Restore(ToolSpec? active, SavedToolChoice? saved)
    {
        // A saved choice for a different tool type is dropped, and the active spec is ignored with
        // it.
        if (saved is not null && saved.Type != Type) { saved = null; active = null; }
        // An active criterion equal to the saved or default name is stored as no alias.
        Alias = active is null
            ? saved?.Alias ?? ""
            : active.Criterion == (saved?.Name ?? Name) ? "" : active.Criterion;
        var verdict = active?.VerdictField ?? saved?.Verdict; var score = active?.ScoreField ?? saved?.Score;
        Verdict = verdict is not null && Verdicts.Contains(verdict) ? verdict
            : Verdicts.Contains("General.Pass") ? "General.Pass" : "";
        Score = score is not null && Scores.Contains(score) ? score
            : Scores.Contains("Level") ? "Level"
            : Scores.Contains("Match") ? "Match"
            : Scores.FirstOrDefault(s => s.Length > 0 && !s.StartsWith("General.") && !s.StartsWith("Region.")) ?? "";
        // With nothing found and no prior pick, the second entry is chosen; if only Scores has
        // more than one entry, Scores[1] exists.
        if (Verdict == "" && Score == "" && CanSelect && active is null && saved is null)
        {
            if (Verdicts.Count > 1) Verdict = Verdicts[1];
            else Score = Scores[1];
        }
        Selected = active is not null && CanSelect;
        AdditionalScores.Clear();
        // Extras pass through SelectMeasure, so unknown fields are skipped and the first one
        // becomes Score when Score is empty.
        foreach (var field in (active is null ? saved?.AdditionalScores : active.AdditionalScores) ?? [])
            if (field.Length > 0 && Scores.Contains(field)) SelectMeasure(field, true);
    }
}
