/*
 * Exchanges ClamAV check requests and results through two directories. Enqueue writes a small
 * request file, named by the request id in compact "N" form, into the requests root.
 * ReadResultAsync reads a JSON result file of the same name from the results root and validates it
 * with ClamAvCheckResult.ReadAsync, which returns null when the file does not exist. Enqueue does
 * nothing when a result or an ".active" file for that id already exists. The constructor checks
 * both roots with StoragePathPolicy.RequireSeparateRoots, and every file path is built through
 * StoragePathPolicy.Resolve.
 */
using System;

using System.IO;

using System.Text;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;



namespace CoreToolKit.IO
{

public sealed class ClamAvCheckResult

{

public string RequestId { get; set; }

public bool Succeeded { get; set; }

public DateTimeOffset FinishedAtUtc { get; set; }

public string FailureCode { get; set; }

public DateTimeOffset? RetryAfterUtc { get; set; }

public static async Task<ClamAvCheckResult> ReadAsync(

string path, CancellationToken token = default)

{

// A missing file or directory returns null instead of throwing; every other failure, including the
// validation errors below, reaches the caller.
try

{

// FileShare.Delete lets another process delete or rename the file while this read is open.
using (var input = new FileStream(

path, FileMode.Open, FileAccess.Read,

FileShare.Read | FileShare.Delete,

4096, true))

{

// The 4096-byte cap is checked before any JSON is parsed.
if (input.Length > 4096)

throw new InvalidDataException("ClamAvCheckResultTooLarge");

var result = await JsonSerializer.DeserializeAsync<ClamAvCheckResult>(input, (JsonSerializerOptions)null, token).ConfigureAwait(false);

// A result is accepted only when all of these hold. The id is 32 hex digits with no dashes. The
// finish time is set and not in the future. Any retry time is not earlier than the finish time. A
// success has no failure code. Any failure code is Cooldown, Deferred or UpdateFailed. A failed
// result with a null FailureCode still passes.
if (result == null

|| !Guid.TryParseExact(result.RequestId, "N", out _)

|| result.FinishedAtUtc == default(DateTimeOffset)

|| result.FinishedAtUtc > DateTimeOffset.UtcNow

|| (result.RetryAfterUtc != null && result.RetryAfterUtc < result.FinishedAtUtc)

|| (result.Succeeded && result.FailureCode != null)

|| (result.FailureCode != null

&& result.FailureCode != "Cooldown"

&& result.FailureCode != "Deferred"

&& result.FailureCode != "UpdateFailed"))

throw new InvalidDataException("ClamAvCheckResultInvalid");

return result;

}

}

catch (FileNotFoundException) { return null; }

catch (DirectoryNotFoundException) { return null; }

}

}



public sealed class ClamAvCheckMailbox

{

private readonly string _requestsRoot;

private readonly string _resultsRoot;



public ClamAvCheckMailbox(string requestsRoot, string resultsRoot)

{

_requestsRoot = Path.GetFullPath(requestsRoot);

_resultsRoot = Path.GetFullPath(resultsRoot);

StoragePathPolicy.RequireSeparateRoots(_requestsRoot, _resultsRoot);

}



public void Enqueue(Guid requestId)

{

RequireId(requestId);

var name = requestId.ToString("N");

// An existing result or active request means the id is already handled, so no new request is
// written.
if (File.Exists(PathFor(_resultsRoot, name + ".json"))

|| File.Exists(PathFor(_requestsRoot, name + ".active")))

return;

var temporaryPath = PathFor(_requestsRoot, name + ".request");

var created = false;

try

{

// CreateNew fails if the file exists, so concurrent callers with the same id leave exactly one
// request file. The catch below treats that IOException as already queued.
using (var output = new FileStream(

temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))

{

// This is set only after the open succeeds, so the cleanup catch deletes only a file that this
// call created.
created = true;

var bytes = Encoding.ASCII.GetBytes(name);

output.Write(bytes, 0, bytes.Length);

// Flush(true) also asks the OS to write its buffers to disk before the file is closed.
output.Flush(true);

}

}

catch (IOException) when (!created && File.Exists(temporaryPath))

{

// Another process queued the same bounded idempotency key.

}

catch when (created)

{

File.Delete(temporaryPath);

throw;

}

}



public async Task<ClamAvCheckResult> ReadResultAsync(

Guid requestId, CancellationToken token = default)

{

RequireId(requestId);

var result = await ClamAvCheckResult.ReadAsync(PathFor(_resultsRoot, requestId.ToString("N") + ".json"), token)

.ConfigureAwait(false);

// A file whose RequestId differs from the one asked for is rejected, even though its name matched.
if (result != null && result.RequestId != requestId.ToString("N"))

throw new InvalidDataException("ClamAvCheckResultInvalid");

return result;

}



private static string PathFor(string root, string name)

{

return StoragePathPolicy.Resolve(root, name);

}



private static void RequireId(Guid value)

{

// Guid.Empty is rejected, so the all-zero id can never name a request or result file.
if (value == Guid.Empty) throw new ArgumentException("ClamAvRequestIdRequired", "value");

}

}

}
