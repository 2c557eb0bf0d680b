/*
 * Talks to a clamd daemon over TCP on a loopback address, using its null-terminated "z" command
 * form. ScanAsync first calls GetUpdateHealthAsync to decide whether the signatures are
 * acceptable. It then streams the file with INSTREAM in length-prefixed chunks and maps the text
 * reply to a verdict. Health comes from parsing the VERSION reply. With an update policy, the
 * parsed daily version is checked against a status record read through the supplied delegate;
 * without one, the signature timestamp is compared with a maximum age. Each call opens its own
 * connection in ExchangeAsync and is bounded by the configured timeout.
 */
using System;

using System.Globalization;

using System.IO;

using System.Net;

using System.Net.Sockets;

using System.Text;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;



namespace CoreToolKit.IO

{

public sealed class ClamAvStreamScanner

{

private readonly IPAddress _address;

private readonly int _port;

private readonly long _maximumBytes;

private readonly TimeSpan _timeout;

private readonly TimeSpan _maximumSignatureAge;

private readonly ClamAvUpdatePolicy _updatePolicy;

private readonly Func<CancellationToken, Task<ClamAvUpdateStatus>> _readUpdateStatus;



public ClamAvStreamScanner(

IPAddress address, int port, long maximumBytes, TimeSpan timeout,

TimeSpan maximumSignatureAge)

{

// Only a loopback address is accepted.
if (address == null || !IPAddress.IsLoopback(address)) throw new ArgumentException("address");

// The port must be between 1 and 65535, and the size limit, timeout and signature age must all be
// positive.
if (port <= 0 || port > 65535 || maximumBytes <= 0

|| timeout <= TimeSpan.Zero || maximumSignatureAge <= TimeSpan.Zero)

throw new ArgumentOutOfRangeException("port");

_address = address; _port = port; _maximumBytes = maximumBytes;

_timeout = timeout; _maximumSignatureAge = maximumSignatureAge;

}



/// <summary>
/// TimeSpan.MaxValue passes the age check in the chained constructor. With a policy set,
/// GetUpdateHealthAsync never uses the age check.
/// </summary>
public ClamAvStreamScanner(

IPAddress address, int port, long maximumBytes, TimeSpan timeout,

ClamAvUpdatePolicy updatePolicy,

Func<CancellationToken, Task<ClamAvUpdateStatus>> readUpdateStatus)

: this(address, port, maximumBytes, timeout, TimeSpan.MaxValue)

{

_updatePolicy = updatePolicy

?? throw new ArgumentNullException("updatePolicy");

_readUpdateStatus = readUpdateStatus

?? throw new ArgumentNullException("readUpdateStatus");

}



public async Task<ClamAvUpdateHealth> GetUpdateHealthAsync(CancellationToken token = default(CancellationToken))

{

// The linked source cancels on either the caller's token or the timeout, whichever comes first.
using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))

{

deadline.CancelAfter(_timeout);

try

{

string version = await ExchangeAsync("VERSION", null, deadline.Token).ConfigureAwait(false);

var parts = version.Split('/');

DateTime signaturesTime;

long daily;

// A usable reply has three slash-separated parts: text starting with "ClamAV ", a positive
// unsigned daily version, and a date read as UTC. The date may have a one-digit day padded with
// one or two spaces, or a two-digit day. A date more than one day ahead of now counts as
// unavailable.
if (parts.Length != 3 || !parts[0].StartsWith("ClamAV ", StringComparison.Ordinal)

|| !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out daily)

|| daily <= 0

|| !DateTime.TryParseExact(

parts[2], new[] {

"ddd MMM d HH:mm:ss yyyy",

"ddd MMM  d HH:mm:ss yyyy",

"ddd MMM dd HH:mm:ss yyyy" },

CultureInfo.InvariantCulture,

DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,

out signaturesTime)

|| signaturesTime > DateTime.UtcNow.AddDays(1))

return ClamAvUpdateHealth.Unavailable;

// With a policy, the daily version and the status record decide health, and the parsed signature
// date is only checked for validity.
if (_updatePolicy != null)

{

var status = await _readUpdateStatus(deadline.Token).ConfigureAwait(false);

return _updatePolicy.Evaluate(status, daily, DateTimeOffset.UtcNow);

}

// Without a policy, the result is only Healthy or Warning, never Blocked.
return DateTime.UtcNow - signaturesTime > _maximumSignatureAge

? ClamAvUpdateHealth.Warning : ClamAvUpdateHealth.Healthy;

}

catch (Exception exception) when (

exception is IOException

|| exception is SocketException

|| exception is ObjectDisposedException

|| exception is OperationCanceledException

|| exception is JsonException

|| exception is UnauthorizedAccessException)

{

// Cancellation by the caller is rethrown. A timeout or a connection, read or parse failure becomes
// Unavailable.
token.ThrowIfCancellationRequested();

return ClamAvUpdateHealth.Unavailable;

}

}

}



public async Task<bool> ReloadDatabasesAsync(CancellationToken token = default(CancellationToken))

{

using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))

{

deadline.CancelAfter(_timeout);

// This returns true only when the reply is exactly "RELOADING". Failures and timeouts are not
// caught here.
return await ExchangeAsync("RELOAD", null, deadline.Token).ConfigureAwait(false) == "RELOADING";

}

}



public async Task<MalwareScanVerdict> ScanAsync(

string path, CancellationToken token = default(CancellationToken))

{

using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))

{

deadline.CancelAfter(_timeout);

try

{

// The health check builds its own timeout inside this deadline, so the scan and the check share
// the outer limit.
var health = await GetUpdateHealthAsync(deadline.Token).ConfigureAwait(false);

// VersionMismatch, Blocked and Unavailable all stop the scan before any file data is sent.
if (health != ClamAvUpdateHealth.Healthy

&& health != ClamAvUpdateHealth.Warning

&& health != ClamAvUpdateHealth.ManualReset)

return MalwareScanVerdict.Unavailable;

using (var file = new FileStream(

path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))

{

// A file larger than the limit is reported Suspect without contacting clamd.
if (file.Length > _maximumBytes) return MalwareScanVerdict.Suspect;

var response = await ExchangeAsync("INSTREAM", file, deadline.Token).ConfigureAwait(false);

// "stream: OK" means clean, and "stream: <name> FOUND" means suspect. Any other reply, such as an
// error text, counts as Unavailable.
if (response == "stream: OK") return MalwareScanVerdict.Clean;

if (response.StartsWith("stream: ", StringComparison.Ordinal)

&& response.EndsWith(" FOUND", StringComparison.Ordinal))

return MalwareScanVerdict.Suspect;

return MalwareScanVerdict.Unavailable;

}

}

catch (Exception exception) when (

exception is IOException || exception is SocketException

|| exception is ObjectDisposedException || exception is OperationCanceledException)

{

token.ThrowIfCancellationRequested();

return MalwareScanVerdict.Unavailable;

}

}

}



private async Task<string> ExchangeAsync(string command, Stream file, CancellationToken token)

{

// Disposing the socket on cancellation aborts a pending connect or read. ConnectAsync itself
// receives no token.
using (var socket = new TcpClient())

using (token.Register(socket.Dispose))

{

await socket.ConnectAsync(_address, _port).ConfigureAwait(false);

using (var connection = socket.GetStream())

{

// The "z" prefix and trailing NUL select clamd's null-terminated command form, so the reply also
// ends with a NUL byte.
Byte[] commandBytes = Encoding.ASCII.GetBytes(

"z" + command + "\0");

await connection.WriteAsync(commandBytes, 0, commandBytes.Length, token).ConfigureAwait(false);

if (file != null)

{

byte[] buffer = new byte[81920], header = new byte[4];

long streamed = 0;

// Each chunk is sent as a 4-byte big-endian length followed by the data. For example, 81920 bytes
// gives the header 00 01 40 00. A zero-length chunk written after the loop ends the stream.
for (int count; (count = await file.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0;)

{

// The running total is checked again because the file may grow after its Length was read.
streamed = checked(streamed + count);

if (streamed > _maximumBytes)

throw new InvalidDataException("ScanLimitExceeded");

header[0] = (byte)(count >> 24);

header[1] = (byte)(count >> 16);

header[2] = (byte)(count >> 8);

header[3] = (byte)count;

await connection.WriteAsync(header, 0, 4, token).ConfigureAwait(false);

await connection.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);

}

await connection.WriteAsync(new byte[4], 0, 4, token).ConfigureAwait(false);

}

using (var response = new MemoryStream())

{

var one = new byte[1];

// The reply is read one byte at a time up to the NUL. An early end of stream throws
// ScanReplyIncomplete, and a reply over 4096 bytes leaves the loop to throw ScanReplyTooLarge.
for (var count = 0; count < 4096; count++)

{

if (await connection.ReadAsync(one, 0, 1, token).ConfigureAwait(false) != 1)

throw new IOException("ScanReplyIncomplete");

if (one[0] == 0) return Encoding.ASCII.GetString(response.ToArray());

response.WriteByte(one[0]);

}

}

}

}

throw new IOException("ScanReplyTooLarge");

}

}

}
