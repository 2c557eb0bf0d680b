/*
 * Sends and receives one JSON command per frame over a caller-supplied stream. Each frame is a
 * 4-byte big-endian length followed by that many UTF-8 JSON bytes. InvokeAsync is the client side:
 * it validates, writes one request and reads one response. ServeAsync is the matching server side:
 * it reads one request, validates it, runs the handler and writes its response. Both sides share
 * the 2 MiB frame cap.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.Local {
    public static class LocalCommandProtocol {
        /// <summary>
        /// Applies on both read and write, so neither side can send or accept a body over 2 MiB.
        /// </summary>
        public const int MaximumFrameBytes = 2 * 1024 * 1024;
        public static async Task<LocalCommandResponse> InvokeAsync(
            Stream stream, LocalCommandRequest request, CancellationToken token) {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            Validate(request);
            await WriteAsync(stream, request, token).ConfigureAwait(false);
            return await ReadAsync<LocalCommandResponse>(stream, token).ConfigureAwait(false);
        }
        public static async Task ServeAsync(Stream stream,
            Func<LocalCommandRequest, CancellationToken, Task<LocalCommandResponse>> execute,
            CancellationToken token) {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            var request = await ReadAsync<LocalCommandRequest>(stream, token).ConfigureAwait(false);
            Validate(request);
            var response = await execute(request, token).ConfigureAwait(false);
            if (response == null) throw new InvalidDataException("LocalCommandResponseRequired");
            await WriteAsync(stream, response, token).ConfigureAwait(false);
        }
        /// <summary>
        /// A command must be non-blank and at most 128 characters, and the payload must be
        /// non-null; the server applies the same check to incoming requests.
        /// </summary>
        static void Validate(LocalCommandRequest request) {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(request.Command) || request.Command.Length > 128
                || request.Payload == null)
                throw new InvalidDataException("LocalCommandInvalid");
        }
        static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token) {
            var header = new byte[4];
            await ReadExactlyAsync(stream, header, token).ConfigureAwait(false);
            // Assembles the header big-endian: bytes 00 00 01 00 give 256. A set top bit yields a
            // negative int, which the check below rejects along with zero.
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            if (length <= 0 || length > MaximumFrameBytes)
                throw new InvalidDataException("LocalCommandFrameTooLarge");
            var bytes = new byte[length];
            await ReadExactlyAsync(stream, bytes, token).ConfigureAwait(false);
            var value = JsonSerializer.Deserialize<T>(bytes);
            // A JSON "null" body deserializes to null and is treated as an invalid frame.
            if (value == null) throw new InvalidDataException("LocalCommandFrameInvalid");
            return value;
        }
        static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token) {
            // The length prefix counts serialized bytes, not characters.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
            if (bytes.Length > MaximumFrameBytes)
                throw new InvalidDataException("LocalCommandFrameTooLarge");
            int length = bytes.Length;
            var header = new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8),
                (byte)length };
            await stream.WriteAsync(header, 0, header.Length, token).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            // Flushes after each frame so the peer can read it without waiting for more writes.
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
        static async Task ReadExactlyAsync(
            Stream stream, byte[] bytes, CancellationToken token) {
            int offset = 0;
            // Loops because a single ReadAsync may return fewer bytes than requested. A zero-byte
            // read before the buffer is full means the peer closed mid-frame.
            while (offset < bytes.Length) {
                token.ThrowIfCancellationRequested();
                int read = await stream.ReadAsync(
                    bytes, offset, bytes.Length - offset, token).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("LocalCommandFrameTruncated");
                offset += read;
            }
        }
    }
}
