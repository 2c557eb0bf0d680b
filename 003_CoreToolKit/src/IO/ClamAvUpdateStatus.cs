/*
 * Decides whether the loaded virus signatures are fresh by comparing them with a JSON status
 * record. ClamAvUpdateStatus.ReadAsync loads the record with a 16384-byte cap.
 * ClamAvUpdatePolicy.Evaluate checks the record against the loaded daily version and the current
 * time, and grades its age against two thresholds. An optional administrative reset time can
 * replace the check time as the start of that age.
 */
using System;

using System.IO;

using System.Text.Json;

using System.Text.Json.Serialization;

using System.Threading;

using System.Threading.Tasks;



namespace CoreToolKit.IO

{

public sealed class ClamAvUpdateStatus

{

public int SchemaVersion { get; set; }

public DateTimeOffset CheckedAtUtc { get; set; }

public long DailyVersion { get; set; }

public long MainVersion { get; set; }

public long BytecodeVersion { get; set; }



public static async Task<ClamAvUpdateStatus> ReadAsync(

string path, CancellationToken token = default(CancellationToken))

{

using (var input = new FileStream(

path, FileMode.Open, FileAccess.Read,

FileShare.Read | FileShare.Delete, 4096, true))

{

// A missing file or bad JSON is not caught here and reaches the caller.
if (input.Length > 16384)

throw new InvalidDataException("ClamAvUpdateStatusTooLarge");

return await JsonSerializer.DeserializeAsync<ClamAvUpdateStatus>(

input, (JsonSerializerOptions)null, token).ConfigureAwait(false);

}

}

}



public sealed class ClamAvUpdatePolicy

{

public TimeSpan WarningAfter { get; }

public TimeSpan BlockAfter { get; }

public DateTimeOffset? AdministrativeResetAtUtc { get; }



public ClamAvUpdatePolicy(TimeSpan warningAfter, TimeSpan blockAfter)

: this(warningAfter, blockAfter, null)

{

}



public ClamAvUpdatePolicy(

TimeSpan warningAfter, TimeSpan blockAfter,

DateTimeOffset? administrativeResetAtUtc)

{

// The warning threshold must be positive, and the block threshold must be strictly greater than
// it.
if (warningAfter <= TimeSpan.Zero || blockAfter <= warningAfter)

throw new ArgumentOutOfRangeException("blockAfter");

WarningAfter = warningAfter;

BlockAfter = blockAfter;

AdministrativeResetAtUtc = administrativeResetAtUtc;

}



public ClamAvUpdateHealth Evaluate(

ClamAvUpdateStatus status, long loadedDailyVersion, DateTimeOffset nowUtc)

{

// A reset counts only when it is later than the status record's own check time.
bool administrativeReset = status != null && AdministrativeResetAtUtc != null

&& AdministrativeResetAtUtc > status.CheckedAtUtc;

// Any malformed record, non-positive version, future check time or future reset time gives
// Unavailable.
if (status == null || status.SchemaVersion != 1

|| status.DailyVersion <= 0 || status.MainVersion <= 0

|| status.BytecodeVersion <= 0 || loadedDailyVersion <= 0

|| status.CheckedAtUtc == default(DateTimeOffset)

|| status.CheckedAtUtc > nowUtc

|| (AdministrativeResetAtUtc != null && AdministrativeResetAtUtc > nowUtc))

return ClamAvUpdateHealth.Unavailable;

if (loadedDailyVersion != status.DailyVersion)

return ClamAvUpdateHealth.VersionMismatch;

// Example: WarningAfter is 1 day and BlockAfter is 3 days, with a check 2 days ago and no reset.
// The age is 2 days, so the result is Warning. If a reset 1 hour ago is later than that check, the
// age is 1 hour and the result is ManualReset.
var age = nowUtc - (administrativeReset

? AdministrativeResetAtUtc.Value : status.CheckedAtUtc);

if (age > BlockAfter) return ClamAvUpdateHealth.Blocked;

if (age > WarningAfter) return ClamAvUpdateHealth.Warning;

return administrativeReset ? ClamAvUpdateHealth.ManualReset : ClamAvUpdateHealth.Healthy;

}

}

}
