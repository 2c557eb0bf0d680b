/*
 * Moves files over an IFileTransferClient only when their length and SHA-256 match an expected
 * descriptor. VerifyAsync hashes a local file. DownloadAsync fetches into a unique .partial file,
 * verifies and flushes it, then moves it onto or replaces the destination. UploadAsync verifies
 * the local file, uploads it to a remote .partial name, and downloads it back through
 * DownloadAsync into a local .verify file before renaming it onto the target. Local temporary
 * files are deleted in finally blocks whatever the outcome.
 */
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Com.NetFtp {
    public static class VerifiedFileTransfer {
        /// <summary>
        /// The length is checked before reading; the file is hashed in 80 KiB blocks and compared
        /// as hex without regard to case.
        /// </summary>
        public static async Task VerifyAsync(string path, long length, string sha256, CancellationToken token = default) {
            Validate(length, sha256);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (SHA256 hash = SHA256.Create()) {
                if (stream.Length != length) {
                    throw new InvalidDataException("ContentLengthMismatch");
                }

                byte[] buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0) {
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                }

                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                token.ThrowIfCancellationRequested();
                // BitConverter gives pairs like AB-01, so dashes are removed to get 64 hex digits.
                if (!BitConverter.ToString(hash.Hash).Replace("-", "").Equals(sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("ContentHashMismatch");
                }
            }
        }

        public static async Task DownloadAsync(IFileTransferClient client, string remote, string destination, long length, string sha256, CancellationToken token = default) {
            if (client == null) {
                throw new ArgumentNullException(nameof(client));
            }

            Validate(length, sha256);
            // The GUID suffix keeps concurrent downloads to the same destination from sharing a
            // temporary file.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
            try {
                // Clients that can cap a download receive the expected length as the limit.
                if (client is ILimitedDownloadClient limited) {
                    await limited.DownloadLimitedAsync(remote, temporary, length, token).ConfigureAwait(false);
                }
                else {
                    await client.DownloadAsync(remote, temporary, token).ConfigureAwait(false);
                }

                await VerifyAsync(temporary, length, sha256, token).ConfigureAwait(false);
                // Flush(true) asks the OS to write the verified bytes to disk before the file
                // takes the destination's name.
                using (FileStream flush = new FileStream(temporary, FileMode.Open, FileAccess.Write, FileShare.None)) {
                    flush.Flush(true);
                }

                token.ThrowIfCancellationRequested();
                // File.Replace needs an existing destination and File.Move fails on one, so the
                // branch picks the call that fits.
                if (File.Exists(destination)) {
                    File.Replace(temporary, destination, null);
                }
                else {
                    File.Move(temporary, destination);
                }
            }
            finally {
                // After a successful move the temporary file is gone; otherwise a failed or
                // cancelled download leaves no partial file.
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }

        public static async Task UploadAsync(IFileTransferClient client, string local, string remote, long length, string sha256, CancellationToken token = default) {
            if (client == null) {
                throw new ArgumentNullException(nameof(client));
            }

            // Rejected before any transfer when the client cannot rename, since the upload is
            // published by a rename.
            IRenameCapable rename = client as IRenameCapable ?? throw new NotSupportedException("ImmutableRenameRequired");
            await VerifyAsync(local, length, sha256, token).ConfigureAwait(false);
            string temporary = remote + "." + Guid.NewGuid().ToString("N") + ".partial";
            string verification = local + "." + Guid.NewGuid().ToString("N") + ".verify";
            try {
                // An existing remote target is not overwritten; it is downloaded, and
                // DownloadAsync throws unless it matches the descriptor.
                if (await client.ExistsAsync(remote, token).ConfigureAwait(false)) {
                    await DownloadAsync(client, remote, verification, length, sha256, token).ConfigureAwait(false);
                }
                else {
                    await client.UploadAsync(local, temporary, token).ConfigureAwait(false);
                    await DownloadAsync(client, temporary, verification, length, sha256, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    await rename.RenameAsync(temporary, remote, token).ConfigureAwait(false);
                }
            }
            finally {
                if (File.Exists(verification)) {
                    File.Delete(verification);
                }
            }
        }

        /// <summary>
        /// A descriptor needs a non-negative length and exactly 64 hex digits in either case.
        /// </summary>
        private static void Validate(long length, string sha256) {
            if (length < 0 || sha256 == null || sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character))) {
                throw new ArgumentException("InvalidContentDescriptor");
            }
        }
    }
}
