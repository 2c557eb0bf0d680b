using System.Text.Json.Serialization;
using VsSimulatorDiag.Resources;

#nullable disable
namespace VsSimulatorDiag.Domain;

#region Entités
internal sealed record Trial(long Id, string Name, string Date, string Folder, string Program)
{
    public string Caption => $"#{Id} · {Name} · {Date} · {Program}";
}

internal sealed record Passage(
    long Count, long Revision, string Path,
    string Verdict, Dictionary<string, Measure> Tools,
    long Missed, string Time);

internal sealed record Measure(string Verdict, double? Score, Dictionary<string, string> Outputs = null)
{
    /// <summary>
    /// Le verdict et le score, avec les sorties enregistrées, repliés en un
    /// dictionnaire pour la grille. Le verdict remplace une sortie du même
    /// nom ; une sortie déjà présente prime sur le score.
    /// </summary>
    internal Dictionary<string, string> RecordedFields(ToolSpec spec)
    {
        // Copies the recorded outputs so the folding below never changes this record's own
        // dictionary.
        var o = Outputs == null ? new() : new Dictionary<string, string>(Outputs);
        var vf = spec?.VerdictField;
        // A configured verdict field overwrites a recorded output of the same name. The generic
        // verdict label is used only when nothing was recorded.
        if (!string.IsNullOrEmpty(vf) && Verdict != null) o[vf] = Verdict;
        else if (Verdict != null && Outputs == null) o[ResDiagnostic.Get("RecordedVerdict", null)] = Verdict;
        var sf = spec?.ScoreField;
        // TryAdd keeps a recorded output over the score. When Score is null, the field is still
        // added, with a null value.
        if (!string.IsNullOrEmpty(sf)) o.TryAdd(sf, Score?.ToString("G", System.Globalization.CultureInfo.CurrentCulture));
        else if (Score != null && Outputs == null) o[ResDiagnostic.Get("RecordedScore", null)] = Score.Value.ToString("G", System.Globalization.CultureInfo.CurrentCulture);
        return o;
    }
}
#endregion

#region Mesures connectées
/// <summary>
/// Un outil connecté de la grille saisie : son numéro
/// d'entrée <c>NNNN/MMMM</c> — outil, ou liasse outil/évaluation —, le
/// dossier source attendu (<c>Tool[NNNN]</c>, ou
/// <c>Tool[NNNN][MMMM]</c>), sa grandeur de verdict, et les grandeurs de
/// score qu'il mesure : <see cref="ScoreField"/>, la grandeur maîtresse
/// du tri, et les sorties co-notifiées <see cref="AdditionalScores"/>.
/// </summary>
internal sealed class ToolSpec
{
    /// <summary>
    /// Numéro d'entrée <c>NNNN/MMMM</c> (0 à 9999, zéro-paddé), tel que
    /// l'opérateur le voit.
    /// </summary>
    public string Number { get; set; } = "";
    public string Criterion { get; set; } = "";

    /// <summary>
    /// Grandeur du verdict. <c>General.Pass</c> convient à la majorité
    /// des outils ; un nom vide équivaut à n'en pas tracer.
    /// </summary>
    public string VerdictField { get; set; } = "General.Pass";

    /// <summary>
    /// Grandeur de score maîtresse du tri — unique — suivie de zéro ou
    /// plusieurs grandeurs de score co-notifiées — additionnels :
    /// notifiées dans les mêmes cycles, par des sorties du même outil.
    /// Séparées par des virgules dans les réglages
    /// (<see cref="MeasureList"/>).
    /// </summary>
    public string ScoreField { get; set; } = "";
    public List<string> AdditionalScores { get; set; }
    [JsonIgnore]
    public string MeasureList
    {
        get => string.Join(", ", MeasureFields);
        set
        {
            if (value == MeasureList) return; // opérande normalisé : aucune itération en retour.
            // Example: " a, b ,a," gives ScoreField "a" and AdditionalScores ["b"]. Blanks are
            // dropped and repeats are kept once.
            var all = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct().ToList();
            ScoreField = all.FirstOrDefault() ?? "";
            AdditionalScores = all.Skip(1).ToList();
        }
    }

    // Noms vides écartés : un champ reste KEY=VALUE en aval, jamais KEY=.
    internal IEnumerable<string> MeasureFields =>
        new[] { ScoreField }.Concat(AdditionalScores ?? []).Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim()).Distinct();
    public string Caption => string.IsNullOrWhiteSpace(Criterion) ? Number : $"{Number} · {Criterion}";
    /// <summary>
    /// Example: "0012/0003" gives "Tool[0012][0003]", so it relies on Number already being
    /// normalised.
    /// </summary>
    internal string Package => "Tool[" + Number.Replace("/", "][") + "]";

    /// <summary>
    /// Valide une grille saisie : chaque numéro — outil, ou liasse
    /// outil/évaluation — sous la forme <c>NNNN</c>, <c>NNNN/MMMM</c>,
    /// <c>NNNN</c> et <c>MMMM</c> entiers de 0 a 9999, le package source
    /// attendu en découlant (<c>Tool[NNNN][MMMM]</c> —
    /// d'où la borne d'un numéro), unicité comprise entre deux lignes
    /// (les comparaisons portent le numéro NORMALISE) ; au moins une
    /// grandeur — de verdict ou de score. Les numéros sont normalisés
    /// (zéro-paddés) au passage.
    /// </summary>
    internal static List<ToolSpec> Validate(IEnumerable<ToolSpec> tools)
    {
        var list = new List<ToolSpec>();
        foreach (var t in tools)
        {
            // NumberStyles.None rejects signs and inner spaces. An empty part, as in "12/", fails
            // the parse, and more than one slash is refused.
            var parts = t.Number.Trim().Split('/');
            if (parts.Length > 2 || parts.Any(p =>
                    !int.TryParse(p, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) || v > 9999))
                throw new InvalidDataException(ResDiagnostic.LeNumeroDeChaqueOutilDoitEtreUn);
            var verdict = t.VerdictField.Trim();
            // score = maîtresse + additionnelles, vides écartés : un
            // ScoreField pur espace mesurait une grandeur sans nom.
            var scores = t.MeasureFields.ToList();
            var mainScore = scores.FirstOrDefault() ?? "";
            if (verdict.Length == 0 && mainScore.Length == 0)
                throw new InvalidDataException(ResDiagnostic.IndiqueAuMoinsUneSortieDeVerdictOu);
            list.Add(new ToolSpec
            {
                Number = string.Join("/", parts.Select(p =>
                    int.Parse(p, System.Globalization.CultureInfo.InvariantCulture)
                        .ToString("D4", System.Globalization.CultureInfo.InvariantCulture))),
                Criterion = t.Criterion.Trim(),
                VerdictField = verdict,
                ScoreField = mainScore,
                AdditionalScores = t.AdditionalScores == null
                    ? null
                    : scores.Skip(1).ToList(),
            });
        }
        // This runs only after every row is normalised, and the comparison is ordinal on the
        // padded numbers.
        if (list.DistinctBy(x => x.Number).Count() != list.Count)
            throw new InvalidDataException(ResDiagnostic.ChaqueNumeroDoutilDoitEtreUniqueDansLe);
        return list;
    }
}

internal record TrialData(Trial Trial, List<SourceImage> Images, List<Passage> Results, List<ToolSpec> Tools);
#endregion
