/*
 * Builds a side-by-side comparison of two trial runs over an image lot, matching images by hash,
 * or by hash plus upper-cased path when a hash repeats within one source. The constructor merges
 * tool definitions, indexes each trial's last result per image, and builds one InspectionRow per
 * distinct image with a TagRow per tool. It then tallies false accepts and false rejects into
 * Stats. Export writes these tables, coverage and unidentified inspections to a quoted,
 * semicolon-separated file through a temporary file.
 */
using VsSimulatorDiag.Resources;
using VsSimulatorDiag.Services;

namespace VsSimulatorDiag.Domain;

/// <summary>Fusionne deux essais purement automatiquement par condition optique (hash). Aucun mode manuel.</summary>
internal sealed class Comparison
{
  internal List<InspectionRow> Rows { get; } = new();
  internal List<Statistic> Stats { get; } = new();
  internal List<ToolSpec> Tools { get; } = new();
  internal bool UseImageReference { get; }
  internal Comparison(List<SourceImage> lot, string folder, TrialData? a, TrialData? b,
    List<ToolSpec> profile, Dictionary<(string Hash,string Tool),string> tags, string? selected,
    Dictionary<string,List<string>>? labels = null, bool useImageReference = true,
    Dictionary<(string Hash,string InitialPath),string>? movedPhotos = null)
  {
    UseImageReference = useImageReference;
    var toolDefs = new Dictionary<string,ToolSpec>();
    // Later sources overwrite earlier ones by Number, so profile definitions win over B, and B
    // wins over A.
    foreach (var t in (a?.Tools ?? new()).Concat(b?.Tools ?? new()).Concat(profile)) toolDefs[t.Number] = t;
    // Tools seen only in results get a bare spec so their column is not lost.
    foreach (var r in new[]{a,b}.OfType<TrialData>().SelectMany(x=>x.Results).SelectMany(r=>r.Tools.Keys).Distinct())
      toolDefs.TryAdd(r,new ToolSpec{Number=r});
    Tools.AddRange(toolDefs.Values.OrderBy(t=>t.Number,StringComparer.Ordinal));
    // Keeps selected if it names a tool, else takes the first tool with a non-empty ScoreField,
    // else the first tool, else null.
    selected = Tools.Any(t=>t.Number==selected) ? selected : Tools.FirstOrDefault(t=>t.ScoreField.Length>0)?.Number ?? Tools.FirstOrDefault()?.Number;
    var all = new[]{lot,a?.Images??new(),b?.Images??new()};
    // A hash is folded if it repeats inside any one source; e.g. lot images with hash H at a.png
    // and b.png get keys "H:A.PNG" and "H:B.PNG" in every source.
    var folded = all.SelectMany(images=>images.GroupBy(i=>i.Hash,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1).Select(g=>g.Key)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    string Key(SourceImage i)=>folded.Contains(i.Hash)?i.Hash+":"+i.Path.ToUpperInvariant():i.Hash;
    // Throws if two lot images share both hash and path, ignoring case.
    var originals = lot.ToDictionary(Key,StringComparer.OrdinalIgnoreCase);
    var oldFields = a?.Tools.ToDictionary(t=>t.Number,t=>t.ScoreField)??new(); var newFields=b?.Tools.ToDictionary(t=>t.Number,t=>t.ScoreField)??new();
    // Each value is the last result whose path matches the image's path, or null when none
    // matches.
    var before = Index(a, Key); var after = Index(b, Key);
    // B's images come first, so DistinctBy keeps B's SourceImage and its Reference when a key
    // occurs in several sources.
    foreach(var image in (b?.Images??new()).Concat(a?.Images??new()).Concat(lot).DistinctBy(Key,StringComparer.OrdinalIgnoreCase))
    {
      var key=Key(image); before.TryGetValue(key,out var oldPassage); after.TryGetValue(key,out var newPassage);
      var origin=originals.GetValueOrDefault(key);
      // Lot images resolve against the lot folder; others resolve against B's folder if B has the
      // key, else A's.
      var photo=origin!=null?ImageLot.Resolve(folder,origin.Path):after.ContainsKey(key)?ImageLot.Resolve(b?.Trial.Folder,image.Path):ImageLot.Resolve(a?.Trial.Folder,image.Path);
      // Only for images outside the lot, a moved-photo entry keyed by hash and upper-cased
      // resolved path replaces the photo.
      if(origin==null&&photo!=null&&movedPhotos?.TryGetValue((image.Hash,photo.ToUpperInvariant()),out var renamed)==true) photo=renamed;
      // Reference order: image-wide tag (empty tool), then the image's Reference, then the lot
      // original's.
      var expected=tags.GetValueOrDefault((key,""))??image.Reference??origin?.Reference;
      // The last argument is true only when both trials use the same non-empty score field for
      // that tool.
      var rows=Tools.Select(t=>{var o=oldPassage?.Tools.GetValueOrDefault(t.Number);var n=newPassage?.Tools.GetValueOrDefault(t.Number);var x=tags.GetValueOrDefault((key,t.Number))??(useImageReference?expected:null);return new TagRow(t.Number,t.Criterion,x,o?.Verdict,n?.Verdict,o?.Score,n?.Score,oldFields.GetValueOrDefault(t.Number) is {Length:>0}f&&f==newFields.GetValueOrDefault(t.Number));}).ToList();
      Rows.Add(new InspectionRow(image,key,photo,expected,oldPassage,newPassage,rows,selected){Labels=labels?.GetValueOrDefault(key)??new()});
    }
    Stats.Add(Count("", ResDiagnostic.Get("OverallVerdict"), Rows.Select(r=>r.Comparison)));
    // Relies on each row's Tools list having the same order as Tools.
    for(int i=0;i<Tools.Count;i++) Stats.Add(Count(Tools[i].Number,Tools[i].Caption,Rows.Select(r=>r.Tools[i].Comparison)));
  }
  static Dictionary<string,Passage> Index(TrialData? run, Func<SourceImage,string> key)=>run==null?new():run.Images.ToDictionary(key,i=>run.Results.LastOrDefault(p=>p.Path!=null&&string.Equals(p.Path,i.Path,StringComparison.OrdinalIgnoreCase))!,StringComparer.OrdinalIgnoreCase);
  static Statistic Count(string id,string label,IEnumerable<string> results)
  {
    // Only "Non évalué" results are excluded from the evaluated count.
    int e=0,acc=0,rej=0; foreach(var r in results){ if(r=="Non évalué") continue; e++; if(r==Judge.FalseAccept) acc++; if(r==Judge.FalseReject) rej++; }
    return new(id,label,e,acc,rej);
  }
  internal void Export(string path, TrialData? a, TrialData? b, System.Globalization.CultureInfo? language=null)
  {
    var culture=language??VsSimulatorDiag.Resources.UiLanguage.Current.Culture; string Text(string key)=>VsSimulatorDiag.Resources.ResDiagnostic.Get(key,culture);
    // Writing to a unique temporary file and moving it afterwards leaves no partial file at path
    // if the export fails.
    var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    try
    {
      // The UTF-8 encoding writes a byte-order mark; W quotes every field, doubles inner quotes
      // and turns null into an empty field.
      using (var output=new StreamWriter(temporary,false,new System.Text.UTF8Encoding(true)))
      {
        // Excel utilise le séparateur de sa culture : le fichier doit être indépendant de la culture à l'export.
        void W(object?[] fields)=>output.WriteLine(string.Join(';',fields.Select(v=>"\""+(Convert.ToString(v,System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))??"").Replace("\"","\"\"")+"\"")));
        W(new object?[]{Text("EssaiA"),a?.Trial.Caption,Text("Dossier"),a?.Trial.Folder});
        W(new object?[]{Text("EssaiB"),b?.Trial.Caption,Text("Dossier"),b?.Trial.Folder}); W(new object?[]{Text("ExportToolReferences"),Text(UseImageReference?"ExportReferenceFallback":"ExportToolReferenceOnly")});
        // Coverage: distinct identified paths against image count, then unidentified results and
        // total missed.
        foreach(var x in new[]{a,b}.OfType<TrialData>()) W(new object?[]{Text("Coverage"),x.Trial.Caption,x.Results.Where(p=>p.Path!=null).DistinctBy(p=>p.Path).Count(),x.Images.Count,Text("Unidentified"),x.Results.Count(p=>p.Path==null),Text("Missed"),x.Results.Sum(p=>p.Missed)});
        W(new object?[]{Text("Critere"),Text("Evaluees"),Text("FaussesAcceptations"),Text("FauxRejets"),Text("MismatchPercent")});
        // Rate is scaled to a percentage; a null rate gives an empty cell.
        foreach(var s in Stats) W(new object?[]{s.Number==""?Text("OverallVerdict"):s.Criterion,s.Evaluated,s.Accept,s.Reject,s.Rate==null?(double?)null:s.Rate*100});
        W(new object?[]{Text("Image"),Text("PhotoPath"),Text("Outil"),Text("Critere"),Text("Reference"),"A","B",Text("MismatchB"),Text("ScoreA"),Text("ScoreB"),"Delta"});
        foreach(var r in Rows)
        {
          // The overall line leaves the tool column empty and carries no scores.
          W(new object?[]{r.File, r.Photo, "", Text("Overall"), r.Expected, r.A, r.B, Judge.Label(r.Comparison,culture)});
          foreach(var t in r.Tools) W(new object?[]{r.File,r.Photo,t.Number,t.Criterion,t.Expected,t.A,t.B,Judge.Label(t.Comparison,culture),t.ScoreA,t.ScoreB,t.Delta});
        }
        W(new object?[]{Text("UnidentifiedInspections"),Text("Essai"),Text("Compteur"),Text("Revision"),Text("Verdict"),Text("Heure")});
        foreach(var run in new[]{a,b}.OfType<TrialData>()) foreach(var p in run.Results.Where(p=>p.Path==null)) W(new object?[]{"",run.Trial.Caption,p.Count,p.Revision,p.Verdict,p.Time});
      }
      File.Move(temporary,path,true);
    }
    finally
    {
      // The file is still there only if writing or moving failed.
      if(File.Exists(temporary)) File.Delete(temporary);
    }
  }
}
