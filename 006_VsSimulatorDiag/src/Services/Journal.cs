/*
 * Keeps diagnostic trials, their recorded passes, tool profiles and choices, tags, image labels,
 * folder indexes and moved-photo records in a SQLite file, creating the schema when constructed.
 * Each public method opens its own connection, runs one statement or one transaction, and disposes
 * the connection before returning. Trial ids are chosen above both the current highest id and a
 * recorded high-water mark of deleted ids. A per-trial lock file beside the database lets a
 * followed trial block its own deletion. Import copies trials and passages from a database with
 * another schema, resuming each trial after the last passage id it recorded.
 */
using System; using System.IO; using System.Collections.Generic; using System.Data; using System.Linq; using System.Text.Json; using System.Threading;
using CoreToolKit.IO; using Microsoft.Data.Sqlite; using VsSimulatorDiag.Domain; using VsSimulatorDiag.Resources;
namespace VsSimulatorDiag.Services;
/// <summary>The local diagnostic journal.</summary>
internal sealed class Journal
{
 /// <summary>
 /// Built once in the constructor; Open uses it for every connection and LockTrial reads its
 /// DataSource back to place lock files beside the database.
 /// </summary>
 readonly string connectionString;
 internal Journal(string path)
 {
  // Resolving the full path first means a bare file name yields the current directory instead of
  // an empty directory name, which CreateDirectory would reject.
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
  // ForeignKeys is applied to each connection opened with this string, so results and
  // import_progress rows must reference an existing trial; DeleteTrials therefore removes child
  // rows before the trial row.
  connectionString=new SqliteConnectionStringBuilder{DataSource=path,ForeignKeys=true}.ToString();
  using var db=Open();
  // Every statement uses IF NOT EXISTS, so constructing over an existing file leaves its data as
  // is. NULL origins do not collide under UNIQUE, so any number of locally started trials can
  // coexist with imported ones.
  using var command=Command(db,"""
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS trials(id INTEGER PRIMARY KEY,name TEXT,date TEXT,folder TEXT,program TEXT,
    images TEXT NOT NULL,tools TEXT NOT NULL,origin TEXT UNIQUE);
CREATE TABLE IF NOT EXISTS results(id INTEGER PRIMARY KEY,trial INTEGER REFERENCES trials(id),payload TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS by_trial ON results(trial,id);
CREATE TABLE IF NOT EXISTS import_progress(trial INTEGER PRIMARY KEY REFERENCES trials(id),last_id INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS profiles(program TEXT PRIMARY KEY,tools TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS tool_choices(program TEXT PRIMARY KEY,choices TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS tool_inventory(address TEXT,program TEXT,tools TEXT NOT NULL,PRIMARY KEY(address,program));
CREATE TABLE IF NOT EXISTS tags(program TEXT,hash TEXT,number TEXT,value TEXT,PRIMARY KEY(program,hash,number));
CREATE TABLE IF NOT EXISTS image_labels(image TEXT,label_key TEXT,label TEXT NOT NULL,PRIMARY KEY(image,label_key));
CREATE TABLE IF NOT EXISTS lot_indexes(folder TEXT PRIMARY KEY COLLATE NOCASE,files TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS moved_photos(hash TEXT,original TEXT COLLATE NOCASE,current TEXT COLLATE NOCASE,PRIMARY KEY(hash,original));
CREATE TABLE IF NOT EXISTS deleted_trial_highwater(slot INTEGER PRIMARY KEY,highest INTEGER NOT NULL);
""");
  command.ExecuteNonQuery();
 }

 /// <summary>
 /// The caller owns the returned open connection and must dispose it.
 /// </summary>
 SqliteConnection Open()
 {
  var db=new SqliteConnection(connectionString);
  db.Open();
  return db;
 }

 /// <summary>
 /// Values bind in order to $p0, $p1 and so on, with null sent as SQL NULL; for example
 /// Command(db,sql,"a",null) binds $p0="a" and $p1=NULL. ApplyToImages relies on these names to
 /// rebind one parameter.
 /// </summary>
 static SqliteCommand Command(SqliteConnection db,string sql,params object[] values)
 {
  var command=db.CreateCommand();
  command.CommandText=sql;
  for(int i=0;i<values.Length;i++)command.Parameters.AddWithValue("$p"+i,values[i]??DBNull.Value);
  return command;
 }
 /// <summary>
 /// Fails with InvalidDataException carrying Serializer.LastError whenever SerializeJson returns
 /// null, so a failed encoding never reaches the database.
 /// </summary>
 static string Encode<T>(T value)=>Serializer.SerializeJson(value)??throw new InvalidDataException(Serializer.LastError);
 internal List<Trial> Trials()
 {
  using var db=Open();
  // Newest trials come first because ids only grow.
  using var command=Command(db,"SELECT id,name,date,folder,program FROM trials ORDER BY id DESC");
  using var r=command.ExecuteReader();
  var items=new List<Trial>();
  while(r.Read())items.Add(new Trial(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4)));
  return items;
 }
 internal List<string> SavedFolders()
 {
  using var db=Open(); using var command=Command(db,"SELECT folder FROM lot_indexes ORDER BY folder"); using var r=command.ExecuteReader();
  var folders=new List<string>(); while(r.Read())folders.Add(r.GetString(0)); return folders;
 }
 internal Dictionary<string,ImageStamp>? LoadLotIndex(string folder)
 {
  using var db=Open();
  using var command=Command(db,"SELECT files FROM lot_indexes WHERE folder=$p0",folder);
  var json=command.ExecuteScalar() as string;
  // The stored JSON deserializes with a case-sensitive dictionary, so it is copied into one that
  // ignores case for file-name lookups; the folder column itself matches case-insensitively
  // through COLLATE NOCASE.
  return json==null?null:new(JsonSerializer.Deserialize<Dictionary<string,ImageStamp>>(json)!,StringComparer.OrdinalIgnoreCase);
 }
 internal void SaveLotIndex(string folder,Dictionary<string,ImageStamp> files)
 {
  // The whole index for a folder is replaced, not merged.
  using var db=Open(); using var command=Command(db,"INSERT OR REPLACE INTO lot_indexes(folder,files) VALUES($p0,$p1)",folder,JsonSerializer.Serialize(files));
  command.ExecuteNonQuery();
 }
 /// <summary>
 /// Opens "&lt;database path&gt;.trial-&lt;id&gt;.lock" with no sharing, so a second lock on the
 /// same trial fails while the first handle is open; DeleteOnClose removes the file on dispose.
 /// Sharing and lock violations (Win32 codes 32 and 33) become a TrialInUse error; other I/O errors
 /// propagate unchanged.
 /// </summary>
 FileStream LockTrial(long id)
 {
  var path=new SqliteConnectionStringBuilder(connectionString).DataSource+$".trial-{id}.lock";
  try{return new(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.DeleteOnClose);}
  catch(IOException ex) when((ex.HResult&0xffff)is 32 or 33){throw new InvalidOperationException(ResDiagnostic.Format("TrialInUse",id));}
 }
 /// <summary>
 /// The lock is taken before commit, so the trial is already locked once it becomes visible; if the
 /// lock or commit fails, the uncommitted insert rolls back and the handle is released. The caller
 /// must dispose the returned handle to unlock.
 /// </summary>
 internal IDisposable StartFollow(string name,string folder,string program,List<SourceImage> images,List<ToolSpec> tools,out Trial trial)
 {
  using var db=Open();using var tx=db.BeginTransaction();
  // Local time to the second, stored as text; DeleteTrials later matches this exact string.
  trial=InsertTrial(db,tx,name,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),folder,program,images,tools,null);
  var lockHandle=LockTrial(trial.Id);
  try{tx.Commit();return lockHandle;}catch{lockHandle.Dispose();throw;}
 }
 /// <summary>
 /// All trials are removed in one transaction; a locked trial, a changed row or cancellation throws
 /// before Commit, so none of the listed trials is deleted.
 /// </summary>
 internal void DeleteTrials(IReadOnlyList<Trial> trials,CancellationToken token)
 {
  using var db=Open();
  using var tx=db.BeginTransaction();
  foreach(var trial in trials)
  {
   token.ThrowIfCancellationRequested();
   // Disposed at the end of each iteration, so the lock is held only while that trial's rows are
   // removed.
   using var _=LockTrial(trial.Id);
   // The high-water row keeps the largest deleted id, e.g. deleting trial 12 while it holds 9 sets
   // it to 12, so InsertTrial never hands out 12 again.
   using var remove=Command(db,"""
DELETE FROM results WHERE trial=$p0;
DELETE FROM import_progress WHERE trial=$p0;
INSERT INTO deleted_trial_highwater VALUES(1,$p0)
    ON CONFLICT(slot) DO UPDATE SET highest=max(highest,excluded.highest);
""",trial.Id);
   remove.Transaction=tx;
   remove.ExecuteNonQuery();
   // Matching every listed column rejects a trial whose row no longer has the values the caller
   // saw; anything other than one deleted row aborts the whole batch.
   using var parent=Command(db,"DELETE FROM trials WHERE id=$p0 AND name=$p1 AND date=$p2 AND folder=$p3 AND program=$p4",
    trial.Id,trial.Name,trial.Date,trial.Folder,trial.Program);
   parent.Transaction=tx;
   if(parent.ExecuteNonQuery()!=1)throw new InvalidOperationException(ResDiagnostic.Format("TrialChanged",trial.Id));
  }
  token.ThrowIfCancellationRequested();
  tx.Commit();
 }
 /// <summary>
 /// VACUUM rewrites the file and the TRUNCATE checkpoint then shrinks the WAL file to zero length;
 /// neither runs inside a transaction here.
 /// </summary>
 internal void Compact(){using var db=Open();using var command=Command(db,"VACUUM; PRAGMA wal_checkpoint(TRUNCATE);");command.ExecuteNonQuery();}

 internal TrialData Load(Trial trial)
 {
  using var db=Open();
  using var data=Command(db,"SELECT images,tools FROM trials WHERE id=$p0",trial.Id);
  // A missing trial row is reported as invalid data rather than an empty result.
  using var r=data.ExecuteReader();if(!r.Read())throw new InvalidDataException(ResDiagnostic.EssaiIntrouvable);
  var images=JsonSerializer.Deserialize<List<SourceImage>>(r.GetString(0))!;var tools=JsonSerializer.Deserialize<List<ToolSpec>>(r.GetString(1))!;
  // Passes come back in insertion order, the order Append and Import wrote them.
  using var passages=Command(db,"SELECT payload FROM results WHERE trial=$p0 ORDER BY id",trial.Id);using var rr=passages.ExecuteReader();
  var passes=new List<Passage>();while(rr.Read())passes.Add(JsonSerializer.Deserialize<Passage>(rr.GetString(0))!);
  return new TrialData(trial,images,passes,tools);
 }

 internal Trial Start(string name,string folder,string program,List<SourceImage> images,List<ToolSpec> tools)
 {
  using var db=Open();
  // Runs in autocommit with no lock, unlike StartFollow.
  return InsertTrial(db,null,name,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),folder,program,images,tools,null);
 }
 static Trial InsertTrial(SqliteConnection db,SqliteTransaction? tx,string name,string date,string folder,string program,
  List<SourceImage> images,List<ToolSpec> tools,string? origin)
 {
  // New id is one above the larger of the current highest id and the deleted high-water mark: with
  // max id 5 and high-water 8 it is 9; with both tables empty it is 1. RETURNING hands back that
  // id.
  using var command=Command(db,"""
INSERT INTO trials(id,name,date,folder,program,images,tools,origin)
VALUES(max(coalesce((SELECT max(id) FROM trials),0),coalesce((SELECT highest FROM deleted_trial_highwater WHERE slot=1),0))+1,
    $p0,$p1,$p2,$p3,$p4,$p5,$p6) RETURNING id
""",name,date,folder,program,Encode(images),Encode(tools),origin);
  command.Transaction=tx;
  return new(Convert.ToInt64(command.ExecuteScalar()),name,date,folder,program);
 }
 /// <summary>
 /// With foreign keys on, appending to an id that has no trial row fails.
 /// </summary>
 internal void Append(long id,Passage passage){using var db=Open();InsertResult(db,null,id,passage);}
 static void InsertResult(SqliteConnection db,SqliteTransaction? tx,long id,Passage passage)
 {
  // Each pass is stored as one JSON payload; the row id gives its order within the trial.
  using var command=Command(db,"INSERT INTO results(trial,payload) VALUES($p0,$p1)",id,Encode(passage));
  command.Transaction=tx;command.ExecuteNonQuery();
 }
 internal Dictionary<string,List<ToolSpec>> Profiles()
 {
  using var db=Open();using var command=Command(db,"SELECT program,tools FROM profiles ORDER BY program");using var r=command.ExecuteReader();
  // Add cannot meet a duplicate because program is the profiles primary key.
  var profiles=new Dictionary<string,List<ToolSpec>>();while(r.Read())profiles.Add(r.GetString(0),JsonSerializer.Deserialize<List<ToolSpec>>(r.GetString(1))!);
  return profiles;
 }
 internal List<ToolChoice> Inventory(string address,string program)
 {
  using var db=Open();using var command=Command(db,"SELECT tools FROM tool_inventory WHERE address=$p0 AND program=$p1",address,program);
  // A missing row yields an empty list, not null.
  return command.ExecuteScalar() is string json?JsonSerializer.Deserialize<List<ToolChoice>>(json)!:new();
 }
 internal void SaveInventory(string address,string program,List<ToolChoice> tools)
 {
  using var db=Open();
  using var command=Command(db,"INSERT OR REPLACE INTO tool_inventory VALUES($p0,$p1,$p2)",address,program,JsonSerializer.Serialize(tools));
  command.ExecuteNonQuery();
 }
 internal Dictionary<string,SavedToolChoice> ToolChoices(string program)
 {
  using var db=Open();using var command=Command(db,"SELECT choices FROM tool_choices WHERE program=$p0",program);
  return command.ExecuteScalar() is string json?JsonSerializer.Deserialize<Dictionary<string,SavedToolChoice>>(json)!:new();
 }
 /// <summary>
 /// Profile and choices commit together; a duplicate tool Number makes ToDictionary throw before
 /// Commit, so neither is saved. With choices null the existing tool_choices row is kept.
 /// </summary>
 internal void SaveProfile(string program,List<ToolSpec> tools,List<ToolChoice>? choices=null)
 {
  using var db=Open();using var tx=db.BeginTransaction();
  using var saveProfile=Command(db,"INSERT OR REPLACE INTO profiles VALUES($p0,$p1)",program,Encode(tools));
  saveProfile.Transaction=tx;saveProfile.ExecuteNonQuery();
  if(choices!=null)
  {
   // Aliases are stored trimmed and AdditionalScores is copied into a new list.
   var saved=choices.ToDictionary(t=>t.Number,t=>new SavedToolChoice(t.Type,t.Name,t.Alias.Trim(),t.Verdict,t.Score,t.AdditionalScores.ToList()));
   using var saveChoices=Command(db,"INSERT OR REPLACE INTO tool_choices VALUES($p0,$p1)",program,JsonSerializer.Serialize(saved));
   saveChoices.Transaction=tx;saveChoices.ExecuteNonQuery();
  }
  tx.Commit();
 }
 internal Dictionary<(string Hash,string Number),string> Tags(string program)
 {
  using var db=Open();using var command=Command(db,"SELECT hash,number,value FROM tags WHERE program=$p0",program);using var r=command.ExecuteReader();
  var tags=new Dictionary<(string,string),string>();while(r.Read())tags.Add((r.GetString(0),r.GetString(1)),r.GetString(2));return tags;
 }
 internal void SetTag(string program,string hash,string number,string value)
 {
  SetReferences(program,new[]{hash},number,value);
 }
 internal void SetReferences(string program,IEnumerable<string> images,string number,string value)
 {
  using var db=Open();
  // Only "OK" and "NG" are stored; any other value removes the tag. The empty hash is a
  // placeholder that ApplyToImages replaces through $p1 for each image.
  using var command=value is "OK" or "NG"
   ? Command(db,"INSERT OR REPLACE INTO tags VALUES($p0,$p1,$p2,$p3)",program,"",number,value)
   : Command(db,"DELETE FROM tags WHERE program=$p0 AND hash=$p1 AND number=$p2",program,"",number);
  ApplyToImages(db,command,"$p1",images);
 }
 internal Dictionary<string,List<string>> ImageLabels()
 {
  using var db=Open();using var command=Command(db,"SELECT image,label FROM image_labels ORDER BY image,label_key");using var r=command.ExecuteReader();
  var labels=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
  // Labels are grouped per image, case-insensitively, in label_key order.
  while(r.Read()){var image=r.GetString(0);if(!labels.TryGetValue(image,out var values))labels[image]=values=new();values.Add(r.GetString(1));}
  return labels;
 }

 internal void SetImageLabel(string image,string label,bool add)
 {
  SetImageLabels(new[]{image},label,add);
 }
 internal void SetImageLabels(IEnumerable<string> images,string label,bool add)
 {
  // Labels are trimmed and Unicode-normalized; a blank label changes nothing.
  label=label.Trim().Normalize(); if(label.Length==0)return;
  using var db=Open();
  // The uppercased key makes "Scratch" and "scratch" the same label: INSERT OR IGNORE keeps the
  // first spelling and deletion removes it whatever casing is passed.
  using var command=add
   ? Command(db,"INSERT OR IGNORE INTO image_labels VALUES($p0,$p1,$p2)","",label.ToUpperInvariant(),label)
   : Command(db,"DELETE FROM image_labels WHERE image=$p0 AND label_key=$p1","",label.ToUpperInvariant());
  ApplyToImages(db,command,"$p0",images);
 }
 /// <summary>
 /// One prepared command is rerun per distinct image with only the named parameter rebound, inside
 /// one transaction so every image changes or none do. Distinct compares case-sensitively.
 /// </summary>
 static void ApplyToImages(SqliteConnection db,SqliteCommand cmd,string parameter,IEnumerable<string> images)
 {
  using var tx=db.BeginTransaction();cmd.Transaction=tx;
  foreach(var image in images.Distinct()){cmd.Parameters[parameter].Value=image;cmd.ExecuteNonQuery();}
  tx.Commit();
 }
 internal Dictionary<(string Hash,string Original),string> MovedPhotos()
 {
  using var db=Open();using var command=Command(db,"SELECT hash,original,current FROM moved_photos");using var r=command.ExecuteReader();
  // Original is uppercased in the key, so callers must uppercase it for lookups; current keeps its
  // stored form.
  var moved=new Dictionary<(string,string),string>();while(r.Read())moved[(r.GetString(0),r.GetString(1).ToUpperInvariant())]=r.GetString(2);return moved;
 }
 internal void MovePhoto(string hash,string source,string target)
 {
  using var db=Open();using var tx=db.BeginTransaction();
  // A photo already moved to source is repointed to target, a row from source to target is
  // recorded, and rows whose current equals their original are dropped. Trace A→B then B→C: rows
  // become (A,C) and (B,C).
  using var command=Command(db,"""
UPDATE moved_photos SET current=$p2 WHERE hash=$p0 AND current=$p1;
INSERT OR REPLACE INTO moved_photos VALUES($p0,$p1,$p2);
DELETE FROM moved_photos WHERE hash=$p0 AND original=current;
""",hash,source,target);
  command.Transaction=tx;command.ExecuteNonQuery();
  // The file moves after the rows change but before commit; if the move throws, the transaction
  // rolls back, and if commit fails the file is moved back.
  File.Move(source,target);
  try{tx.Commit();}catch{File.Move(target,source);throw;}
 }
 internal int Import(string path,CancellationToken token)
 {
  using var legacy=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
  legacy.Open();
  // The deferred read transaction keeps one consistent view of the source, and all writes share
  // one transaction, so cancellation or any failure discards the entire import.
  using var read=legacy.BeginTransaction(deferred:true);using var db=Open();using var tx=db.BeginTransaction();
  using var trials=Command(legacy,"SELECT id,titre,date,dossier,prog FROM essais ORDER BY id"); trials.Transaction=read;
  using var trialReader=trials.ExecuteReader();int changed=0;
  while(trialReader.Read())
  {
   token.ThrowIfCancellationRequested();
   long lid=trialReader.GetInt64(0);string date=trialReader.GetString(2),folder=trialReader.GetString(3),program=trialReader.GetString(4);
   // Origin identifies a source trial by id, date, folder and program; the UNIQUE origin column
   // lets a later run find the trial it created.
   var origin=Encode(new{id=lid,date,folder,program});
   using var existing=Command(db,"SELECT id FROM trials WHERE origin=$p0",origin);existing.Transaction=tx;
   long? local=existing.ExecuteScalar()as long?;using var progress=Command(db,"SELECT last_id FROM import_progress WHERE trial=$p0",local);progress.Transaction=tx;
   // For a trial not yet imported, local is null, the progress query binds NULL and matches
   // nothing, and Convert.ToInt64(null) gives 0, so every passage is read.
   long last=Convert.ToInt64(progress.ExecuteScalar());var images=new List<SourceImage>();
   using(var imageCommand=Command(legacy,"SELECT chemin,empreinte,reference FROM images WHERE essai=$p0 ORDER BY chemin",lid)){imageCommand.Transaction=read;
    using var images_=imageCommand.ExecuteReader();while(images_.Read())images.Add(new(images_.GetString(0),images_.GetString(1),Text(images_,2)));}
   var passes=new List<Passage>();var used=new HashSet<string>();
   using(var passageCommand=Command(legacy,"SELECT compteur,revision,chemin,verdict,score,outils,manques,heure,id FROM passages WHERE essai=$p0 AND id>$p1 ORDER BY id",lid,last))
   {
    passageCommand.Transaction=read;using var pr=passageCommand.ExecuteReader();
    while(pr.Read()){token.ThrowIfCancellationRequested();var measures=JsonSerializer.Deserialize<Dictionary<string,string>>(Text(pr,5)??"{}")!.ToDictionary(p=>p.Key,p=>new Measure(p.Value,null));
     // The score column is attached to tool "0022", keeping its verdict: {"0022":"OK"} with score
     // 0.8 gives Measure("OK",0.8); without a "0022" entry the verdict is null.
     if(!pr.IsDBNull(4))measures["0022"]=new(measures.GetValueOrDefault("0022")?.Verdict,pr.GetDouble(4));
     used.UnionWith(measures.Keys);
     // last advances to each read passage id, so the saved progress resumes after it.
     passes.Add(new(pr.GetInt64(0),pr.GetInt64(1),Text(pr,2),Text(pr,3),measures,pr.GetInt64(6),pr.GetString(7)));last=pr.GetInt64(8);
    }
   }
   // Every tool number seen becomes a spec; only "0022" gets a score field.
   var derived=used.Order().Select(id=>new ToolSpec{Number=id,ScoreField=id=="0022"?"Level":""}).ToList();
   // A known trial with no new passages is skipped and not counted; a new trial is created even
   // without passages.
   if(local!=null&&!passes.Any())continue;
   long target=local??InsertTrial(db,tx,trialReader.GetString(1),date,folder,program,images,derived,origin).Id;
   if(local!=null){using var existingProfile=Command(db,"SELECT tools FROM trials WHERE id=$p0",target);existingProfile.Transaction=tx;
    // Existing specs come first and DistinctBy keeps the first per number, so new numbers are
    // added without replacing stored specs.
    derived=JsonSerializer.Deserialize<List<ToolSpec>>((string)existingProfile.ExecuteScalar()!)!.Concat(derived).DistinctBy(t=>t.Number).ToList();
    using var fixProfile=Command(db,"UPDATE trials SET tools=$p0 WHERE id=$p1",Encode(derived),target);fixProfile.Transaction=tx;fixProfile.ExecuteNonQuery();}
   foreach(var passage in passes){token.ThrowIfCancellationRequested();InsertResult(db,tx,target,passage);}
   using var progressSave=Command(db,"INSERT OR REPLACE INTO import_progress VALUES($p0,$p1)",target,last);progressSave.Transaction=tx;progressSave.ExecuteNonQuery();
   // INSERT OR IGNORE leaves an existing profile for the program untouched.
   using var profile=Command(db,"INSERT OR IGNORE INTO profiles VALUES($p0,$p1)",program,Encode(derived));profile.Transaction=tx;profile.ExecuteNonQuery();
   changed++;
  }
  tx.Commit();return changed;
 }
 /// <summary>
 /// Returns null for SQL NULL instead of throwing.
 /// </summary>
 static string? Text(SqliteDataReader r,int i)=>r.IsDBNull(i)?null:r.GetString(i);
}
