using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.IO
{
    /// <summary>Copie d'un flux dans un nouveau fichier, avec son empreinte SHA-256 et sa longueur.</summary>
    public sealed class FileContentSnapshot
    {
        /// <summary>64 caractères hexadécimaux majuscules.</summary>
        public string Sha256 { get; }
        public long Length { get; }

        private FileContentSnapshot(string sha256, long length) { Sha256 = sha256; Length = length; }

        /// <summary>
        /// Le fichier cible ne doit pas exister. Au-delà de maximumBytes, ou sur toute erreur, le
        /// fichier créé est supprimé et l'exception remonte.
        /// </summary>
        public static async Task<FileContentSnapshot> CaptureAsync(Stream source, string path, long maximumBytes, CancellationToken token)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            try
            {
                using (target)
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920]; long total = 0; int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) != 0)
                    {
                        total += count;
                        if (total > maximumBytes) throw new InvalidDataException("FileContentLimit");
                        hash.AppendData(buffer, 0, count);
                        await target.WriteAsync(buffer, 0, count, token).ConfigureAwait(false);
                    }
                    target.Flush(true);
                    return new FileContentSnapshot(Convert.ToHexString(hash.GetHashAndReset()), total);
                }
            }
            catch
            {
                File.Delete(path);
                throw;
            }
        }
    }
}
