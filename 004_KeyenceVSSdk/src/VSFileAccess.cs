using System;
using System.Collections.Generic;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;
using Keyence.VSSdk.Infrastructure;
using Newtonsoft.Json.Linq;

namespace Keyence.VSSdk
{
    /// <summary>
    /// The class that provides the functions to control files in VS Series. 
    /// </summary>
    public class VSFileAccess
    {
        /// <summary>
        /// Reinitialize swaps this value. Every public method checks it for null first and returns
        /// Error instead of throwing.
        /// </summary>
        private DeviceDomain _deviceDomain;

        internal VSFileAccess(DeviceDomain deviceDomain)
        {
            _deviceDomain = deviceDomain;
        }

        /// <summary>
        /// Replaces the device connection used by all later calls, so an existing instance keeps
        /// working after a reconnect.
        /// </summary>
        internal void Reinitialize(DeviceDomain newDeviceDomain)
        {
            _deviceDomain = newDeviceDomain;
        }

        /// <summary>
        /// Downloads a file from VS Series.
        /// </summary>
        /// <param name="remotePath">The file path on VS Series.</param>
        /// <param name="localPath">The local file path.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileStatus DownloadFile(VSRemoteFilePath remotePath, VSLocalFilePath localPath)
        {
            if (_deviceDomain == null)
            {
                return VSFileStatus.Error;
            }

            var destinationPath = localPath.Path;

            // The outer catch turns any exception, including local file I/O failures, into Error.
            // This keeps the no-throw contract.
            try
            {
                // The existence check runs first, so a missing remote file reports NotFound before
                // any local file is touched.
                var fatErr = GetFileAttribute(remotePath);
                if (fatErr is not VSFileStatus.Success)
                {
                    return fatErr;
                }

                var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);
                string? tempPath = null;
                try
                {
                    // For a UNC destination, the device writes to a local temp file, which is then
                    // copied to the share.
                    if (IsUncPath(destinationPath))
                    {
                        tempPath = CreateTempFilePath();
                    }

                    // tempPath is used when set. Otherwise the device writes straight to the
                    // destination.
                    var (dlStatus, dlCode) = _deviceDomain.DownloadFile(
                        remoteDrive,
                        remotePath.RelativePath,
                        tempPath ?? destinationPath);
                    if (dlStatus is not CommStatus.Ok)
                    {
                        return VSFileStatus.Error;
                    }

                    // NotFound is tested before the generic non-Ok check so it is not folded into
                    // Error.
                    if (dlCode is CommResponseCode.NotFound)
                    {
                        return VSFileStatus.NotFound;
                    }

                    if (dlCode is not CommResponseCode.Ok)
                    {
                        return VSFileStatus.Error;
                    }

                    if (tempPath is not null)
                    {
                        var destinationDir = System.IO.Path.GetDirectoryName(destinationPath);
                        // Missing parent folders of the UNC destination are created. An empty
                        // directory name, as for a bare file name, skips this step.
                        if (!string.IsNullOrEmpty(destinationDir) && !System.IO.Directory.Exists(destinationDir))
                        {
                            System.IO.Directory.CreateDirectory(destinationDir);
                        }

                        // overwrite: true replaces an existing file at the destination.
                        System.IO.File.Copy(tempPath, destinationPath, overwrite: true);
                    }

                    return VSFileStatus.Success;
                }
                finally
                {
                    // Runs on every exit, including early returns, so the temp file does not
                    // outlive the call. A null path means no temp file was made.
                    TryDeleteFile(tempPath);
                }
            }
            catch
            {
                return VSFileStatus.Error;
            }
        }

        /// <summary>
        /// Shared gate for download, copy and delete. Returns Success only when the device answers
        /// Ok with JSON whose "exists" is true. A missing or null "exists" counts as NotFound.
        /// Transport failure, a non-Ok code, or empty or unparseable JSON give Error.
        /// </summary>
        private VSFileStatus GetFileAttribute(VSRemoteFilePath remotePath)
        {
            var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);
            var (fatStatus, fatCode, fatJson) = _deviceDomain.GetFileAttribute(remoteDrive, remotePath.RelativePath);

            if (fatStatus is not CommStatus.Ok)
            {
                return VSFileStatus.Error;
            }

            if (fatCode is not CommResponseCode.Ok)
            {
                return VSFileStatus.Error;
            }

            if (string.IsNullOrEmpty(fatJson))
            {
                return VSFileStatus.Error;
            }

            JObject attr;
            try
            {
                attr = JObject.Parse(fatJson);
            }
            catch
            {
                return VSFileStatus.Error;
            }

            var exists = attr["exists"]?.Value<bool?>() ?? false;
            if (!exists)
            {
                return VSFileStatus.NotFound;
            }

            return VSFileStatus.Success;
        }

        /// <summary>
        /// Uploads a file to VS Series.
        /// </summary>
        /// <param name="remotePath">The file path on VS Series.</param>
        /// <param name="localPath">The local file path.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileStatus UploadFile(VSRemoteFilePath remotePath, VSLocalFilePath localPath)
        {
            if (_deviceDomain == null)
            {
                return VSFileStatus.Error;
            }
            var sourcePath = localPath.Path;
            string? tempPath = null;

            // This NotFound refers to the local source file, not the remote path.
            try
            {
                if (!System.IO.File.Exists(sourcePath))
                {
                    return VSFileStatus.NotFound;
                }

                var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);

                // A UNC source is first copied to a local temp file, and the upload reads from
                // that copy.
                if (IsUncPath(sourcePath))
                {
                    tempPath = CreateTempFilePath();
                    System.IO.File.Copy(sourcePath, tempPath, overwrite: true);
                }

                var (status, code) = _deviceDomain.UploadFile(
                    remoteDrive, remotePath.RelativePath, tempPath ?? sourcePath);
                if (status is not CommStatus.Ok)
                {
                    return VSFileStatus.Error;
                }

                if (code is CommResponseCode.Ok)
                {
                    return VSFileStatus.Success;
                }

                if (code is CommResponseCode.NotFound)
                {
                    return VSFileStatus.NotFound;
                }

                return VSFileStatus.Error;
            }
            catch
            {
                return VSFileStatus.Error;
            }
            finally
            {
                // Deletes the temp copy on every exit path. Does nothing when no copy was made.
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>
        /// Copy a file in VS Series.
        /// </summary>
        /// <param name="srcPath">The file path on VS series.</param>
        /// <param name="dstPath">The copy destination path on VS series.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileStatus CopyFile(VSRemoteFilePath srcPath, VSRemoteFilePath dstPath)
        {
            if (_deviceDomain == null)
            {
                return VSFileStatus.Error;
            }

            // A missing source is reported as NotFound before the copy request is sent.
            var fatErr = GetFileAttribute(srcPath);
            if (fatErr is not VSFileStatus.Success)
            {
                return fatErr;
            }

            var srcDrive = VSRemoteFilePath.ToDriveString(srcPath.Drive);
            var dstDrive = VSRemoteFilePath.ToDriveString(dstPath.Drive);

            var (status, code) = _deviceDomain.CopyFile(
                srcDrive, srcPath.RelativePath, dstDrive, dstPath.RelativePath);

            if (status is not CommStatus.Ok)
            {
                return VSFileStatus.Error;
            }

            if (code is CommResponseCode.Ok)
            {
                return VSFileStatus.Success;
            }

            if (code is CommResponseCode.NotFound)
            {
                return VSFileStatus.NotFound;
            }

            return VSFileStatus.Error;
        }

        /// <summary>
        /// Deletes a file in VS Series.
        /// </summary>
        /// <param name="remotePath">The file path on VS series.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileStatus DeleteFile(VSRemoteFilePath remotePath)
        {
            if (_deviceDomain == null)
            {
                return VSFileStatus.Error;
            }

            var fatErr = GetFileAttribute(remotePath);
            if (fatErr is not VSFileStatus.Success)
            {
                return fatErr;
            }

            var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);

            var (status, code) = _deviceDomain.DeleteFile(
                remoteDrive, remotePath.RelativePath);
            if (status is not CommStatus.Ok)
            {
                return VSFileStatus.Error;
            }

            if (code is CommResponseCode.Ok)
            {
                return VSFileStatus.Success;
            }

            if (code is CommResponseCode.NotFound)
            {
                return VSFileStatus.NotFound;
            }

            return VSFileStatus.Error;
        }

        /// <summary>
        /// Deletes all files in the specified directory and all its subdirectories in VS Series.
        /// </summary>
        /// <param name="remotePath">The directory path on VS series.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileStatus DeleteDirectory(VSRemoteFilePath remotePath)
        {
            if (_deviceDomain == null)
            {
                return VSFileStatus.Error;
            }

            // Deletion proceeds only if the attribute query reports the directory path as
            // existing.
            var fatErr = GetFileAttribute(remotePath);
            if (fatErr is not VSFileStatus.Success)
            {
                return fatErr;
            }

            var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);

            var (status, topLevelError) = _deviceDomain.DeleteDirectory(
                remoteDrive, remotePath.RelativePath);
            if (status is not CommStatus.Ok)
            {
                return VSFileStatus.Error;
            }

            // This call yields a numeric code, compared against 200 and 404 rather than
            // CommResponseCode values.
            if (topLevelError == 200)
            {
                return VSFileStatus.Success;
            }

            if (topLevelError == 404)
            {
                return VSFileStatus.NotFound;
            }

            return VSFileStatus.Error;
        }

        /// <summary>
        /// Gets a file list in VS Series.
        /// </summary>
        /// <param name="remotePath">The file path on VS series.</param>
        /// <param name="searchTarget">The search target.</param>
        /// <remarks>This method throws no exceptions.</remarks>
        public VSFileListResult GetFileList(
            VSRemoteFilePath remotePath, VSSearchTarget searchTarget)
        {
            // Returned on every failure, so callers get an empty list rather than null.
            IReadOnlyList<VSFileInformation> emptyFiles = new List<VSFileInformation>();

            if (_deviceDomain == null)
            {
                return new VSFileListResult(VSFileStatus.Error, emptyFiles);
            }

            var remoteDrive = VSRemoteFilePath.ToDriveString(remotePath.Drive);

            // The enum member name is sent as the filter text, so renaming a VSSearchTarget member
            // changes the request.
            var nameFilter = searchTarget.ToString();
            var json = _deviceDomain.GetFileList(
                remoteDrive, remotePath.RelativePath, nameFilter, false);

            if (json is null)
            {
                return new VSFileListResult(VSFileStatus.Error, emptyFiles);
            }

            var parsed = JObject.Parse(json);
            if (parsed["files"] is not JArray records)
            {
                return new VSFileListResult(VSFileStatus.Error, emptyFiles);
            }

            var mapped = new List<VSFileInformation>();
            foreach (JObject r in records)
            {
                // Missing fields fall back to an empty path, size 0 and File type. Only the exact
                // string "Directory" yields Directory.
                var relPath = r["path"]?.Value<string>() ?? string.Empty;

                // The long carries the bit pattern of an OLE Automation date double, not ticks, so
                // it is reinterpreted as a double before conversion. A missing field gives bits 0,
                // which is 0.0, the OLE Automation base date.
                var modRaw = r["modifiedTime"]?.Value<long>() ?? 0L;
                var modTime = DateTime.FromOADate(BitConverter.Int64BitsToDouble(modRaw));

                var fileSize = r["fileSize"]?.Value<long>() ?? 0L;

                var ft = r["fileType"]?.Value<string>();
                var fileType = ft == "Directory" ? VSFileType.Directory : VSFileType.File;

                // Entries take the drive of the queried path. This overload always returns true,
                // so entryPath is non-null.
                VSRemoteFilePath.TryCreate(remotePath.Drive, relPath, out var entryPath);
                mapped.Add(new VSFileInformation(entryPath!, modTime, fileSize, fileType));
            }

            return new VSFileListResult(VSFileStatus.Success, mapped);
        }

        /// <summary>
        /// An empty string, or any string Uri cannot parse, counts as not UNC, and such paths are
        /// used directly.
        /// </summary>
        private static bool IsUncPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                return new Uri(path).IsUnc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only builds a random name in the user temp folder. The file itself is created later by
        /// the download or the copy.
        /// </summary>
        private static string CreateTempFilePath()
        {
            return System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                System.IO.Path.GetRandomFileName());
        }

        /// <summary>
        /// Cleanup must not mask the method's result, so delete failures are swallowed.
        /// </summary>
        private static void TryDeleteFile(string? path)
        {
            if (path is null)
            {
                return;
            }

            try
            {
                System.IO.File.Delete(path);
            }
            catch
            {
                // Suppress temp file deletion failures.
            }
        }
    }

    /// <summary>
    /// Provides metadata for a file or directory in VS Series.
    /// </summary>
    public class VSFileInformation
    {
        /// <summary>
        /// Initializes new instance of the VSFileInformation class.
        /// </summary>
        /// <param name="path">The path of the file or directory.</param>
        /// <param name="modifiedTime">The last modified time of the file or directory.</param>
        /// <param name="fileSize">The size of the file in bytes.</param>
        /// <param name="fileType">The type. (File or Directory)</param>
        public VSFileInformation(
            VSRemoteFilePath path,
            DateTime modifiedTime,
            long fileSize,
            VSFileType fileType)
        {
            Path = path;
            ModifiedTime = modifiedTime;
            FileSize = fileSize;
            FileType = fileType;
        }

        /// <summary>
        /// Gets a file path.
        /// </summary>
        public VSRemoteFilePath Path { get; }

        /// <summary>
        /// Gets a modified time.
        /// </summary>
        public DateTime ModifiedTime { get; }

        /// <summary>
        /// Gets a file size.
        /// </summary>
        public long FileSize { get; }

        /// <summary>
        /// Gets a file type.
        /// </summary>
        public VSFileType FileType { get; }
    }

    /// <summary>
    /// Represents the result of a file list request.
    /// </summary>
    public class VSFileListResult
    {
        /// <summary>
        /// Initializes a new instance of the VSFileListResult class.
        /// </summary>
        /// <param name="status">The result of the request.</param>
        /// <param name="files">The list of file information.</param>
        public VSFileListResult(VSFileStatus status, IReadOnlyList<VSFileInformation> files)
        {
            Status = status;
            Files = files;
        }

        /// <summary>
        /// Gets the result of the request.
        /// </summary>
        public VSFileStatus Status { get; }

        /// <summary>
        /// Gets the list of file information.
        /// </summary>
        public IReadOnlyList<VSFileInformation> Files { get; }
    }
}
