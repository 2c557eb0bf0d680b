/*
 * Holds the transfer service settings with their defaults, checks them in Validate and reads them
 * from a JSON file in JsonConfigStore. Load does not call Validate; the two are separate steps.
 */
using CoreToolKit.Com.NetFtp.Clients;
using CoreToolKit.IO;
using CoreToolKit.Resources;
using System;
using System.IO;

namespace CoreToolKit.Com.NetFtp.Config
{
    public enum TransferProtocol
    {
        Ftp,
        Ftps,
        Sftp
    }

    /// <summary>
    /// Settings of the transfer service, read from a JSON file by JsonConfigStore. Relative
    /// LogsPath and FailedQueuePath are resolved against the folder of that file.
    /// </summary>
    public sealed class FtpServiceConfig
    {
        public TransferProtocol Protocol { get; set; } = TransferProtocol.Ftp;
        public String Host { get; set; }
        /// <summary>
        /// Port stays 21 when Protocol is set to Sftp unless it is given, because nothing here
        /// adjusts it per protocol.
        /// </summary>
        public Int32 Port { get; set; } = 21;
        public String Username { get; set; }
        public String Password { get; set; }
        public Boolean UsePassive { get; set; } = true;
        public Boolean UseExplicitTls { get; set; }
        public Int32 RequestTimeoutMs { get; set; } = 30000;
        public String RemoteBasePath { get; set; } = "/";
        public String LogsPath { get; set; } = "logs";
        public String FailedQueuePath { get; set; } = "failed-requests.json";
        public String SshPrivateKeyPath { get; set; }
        public String SshPrivateKeyPassphrase { get; set; }
        public String HostKeyFingerprint { get; set; }
        public Boolean RequireHostKeyFingerprint { get; set; }
        public Int64 MaxTransferBytes { get; set; } = Int64.MaxValue;
        public Boolean ConfineToRemoteBasePath { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, but every property is a string, number, bool or enum, so the
        /// snapshot shares nothing mutable and later edits of the original don't reach it.
        /// </summary>
        public FtpServiceConfig CreateSnapshot() => (FtpServiceConfig)MemberwiseClone();

        /// <summary>
        /// A blank Host, a Port outside 1..65535 or a timeout of zero or less throws
        /// InvalidOperationException, and its message is the property name.
        /// </summary>
        public void Validate()
        {
            if (String.IsNullOrWhiteSpace(Host))
                throw new InvalidOperationException(nameof(Host));
            if (Port <= 0 || Port > 65535)
                throw new InvalidOperationException(nameof(Port));
            if (RequestTimeoutMs <= 0)
                throw new InvalidOperationException(nameof(RequestTimeoutMs));
            // The fingerprint rules apply only to SFTP. For example, an Ftps config with
            // RequireHostKeyFingerprint true and no fingerprint passes.
            if (Protocol != TransferProtocol.Sftp)
                return;
            // The check is IsNullOrEmpty, not whitespace, so a fingerprint of only spaces is
            // handed to IsValid.
            if (String.IsNullOrEmpty(HostKeyFingerprint))
            {
                if (RequireHostKeyFingerprint)
                    throw new InvalidOperationException(ResNetFtp.HostKeyRequired);
            }
            else if (!SftpHostKeyFingerprint.IsValid(HostKeyFingerprint))
            {
                throw new InvalidOperationException(ResNetFtp.HostKeyInvalid);
            }
        }
    }

    public interface IConfigStore
    {
        FtpServiceConfig Load(String path);
    }

    public sealed class JsonConfigStore : IConfigStore
    {
        public FtpServiceConfig Load(String path)
        {
            // A missing file makes File.ReadAllText throw. A null result becomes
            // InvalidDataException carrying Serializer.LastError.
            FtpServiceConfig config = Serializer.DeserializeJson<FtpServiceConfig>(File.ReadAllText(path));
            return config ?? throw new InvalidDataException(Serializer.LastError);
        }
    }
}
