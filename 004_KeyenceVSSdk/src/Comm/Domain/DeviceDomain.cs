/*
 * Wraps file and directory operations on a device as requests to the device API service. Each
 * method names a path, builds a request through CreateApiServiceRequest, puts its arguments in a
 * JSON body, and sends it with Process from DomainBase. GetFileList turns every failure into null
 * and returns only the response JSON. The other methods return the transport status with the
 * header's response status, using -1 when no response or header came back. The base class supplies
 * the domain part of each URI, so these methods give only service and path.
 */
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using Newtonsoft.Json.Linq;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class DeviceDomain : DomainBase
    {
        internal DeviceDomain(IConnection connection) : base(connection, UriDomain.Device)
        {
        }

        /// <summary>
        /// Pairs the device API service with the given path; CreateRequest in DomainBase then adds
        /// this object's Device domain before the connection builds the request.
        /// </summary>
        public CommRequestObject CreateApiServiceRequest(Method method, UriPath uriPath)
        {
            UriFull uriFull = new UriFull(UriService.From(ServiceIdentifier.DeviceApi), uriPath);
            return CreateRequest(method, uriFull);
        }
        /// <summary>
        /// Returns the raw JSON listing only when Process succeeds, the header reports 200 and the
        /// body holds non-empty JSON. Every other outcome yields null, so a caller cannot tell one
        /// failure from another.
        /// </summary>
        public string GetFileList(string drive, string path, string searchOption, bool disableSorting)
        {
            UriPath uriPath = new UriPath("file/list");
            CommRequestObject request = CreateApiServiceRequest(Method.GET, uriPath);
            // Arguments travel as a JSON body even though the method is GET; disableSorting goes
            // out as a JSON boolean, not a string.
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "path", path },
                { "searchOption", searchOption },
                { "disableSorting", disableSorting }
            }.ToString();

            CommStatus response = Process(request, out CommResponseObject commResponseObject);
            if (response != CommStatus.Success)
            {
                return null;
            }

            if (commResponseObject is null)
            {
                return null;
            }

            if (commResponseObject.Header is null)
            {
                return null;
            }

            if (commResponseObject.Header.ResponseStatus != 200)
            {
                return null;
            }

            if (commResponseObject.Body is null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(commResponseObject.Body.JSON))
            {
                return null;
            }

            return commResponseObject.Body.JSON;
        }

        /// <summary>
        /// Unlike GetFileList, returns status, code and body without judging them, so callers
        /// decide what counts as success. The JSON is null when there is no response or no body.
        /// </summary>
        public (CommStatus status, CommResponseCode code, string json) GetFileAttribute(string drive, string filePath)
        {
            UriPath uriPath = new UriPath("file/attribute");
            CommRequestObject request = CreateApiServiceRequest(Method.GET, uriPath);
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "filePath", filePath }
            }.ToString();

            CommStatus comStatus = Process(request, out CommResponseObject response);
            // A missing response or header becomes -1 before the cast, so callers get -1 as the
            // code instead of a null reference.
            CommResponseCode code = (CommResponseCode)(response?.Header?.ResponseStatus ?? -1);
            return (comStatus, code, response?.Body?.JSON);
        }

        public (CommStatus status, CommResponseCode code) DownloadFile(string drive, string filePath, string clientPath)
        {
            UriPath uriPath = new UriPath("file/download");
            CommRequestObject request = CreateApiServiceRequest(Method.POST, uriPath);
            // The option is fixed at "Overwrite"; callers have no parameter to change it.
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "filePath", filePath },
                { "clientPath", clientPath },
                { "option", "Overwrite" },
            }.ToString();

            CommStatus comStatus = Process(request, out CommResponseObject response);
            CommResponseCode code = (CommResponseCode)(response?.Header?.ResponseStatus ?? -1);
            return (comStatus, code);
        }

        /// <summary>
        /// The body has the same shape as DownloadFile, so only the endpoint path decides the
        /// direction of transfer.
        /// </summary>
        public (CommStatus status, CommResponseCode code) UploadFile(string drive, string filePath, string clientPath)
        {
            UriPath uriPath = new UriPath("file/upload");
            CommRequestObject request = CreateApiServiceRequest(Method.POST, uriPath);
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "filePath", filePath },
                { "clientPath", clientPath },
                { "option", "Overwrite" },
            }.ToString();

            CommStatus comStatus = Process(request, out CommResponseObject response);
            CommResponseCode code = (CommResponseCode)(response?.Header?.ResponseStatus ?? -1);
            return (comStatus, code);
        }

        public (CommStatus status, CommResponseCode code) CopyFile(string srcDrive, string srcFilePath, string dstDrive, string dstFilePath)
        {
            UriPath uriPath = new UriPath("file/copy");
            CommRequestObject request = CreateApiServiceRequest(Method.POST, uriPath);

            // Source and destination are separate nested objects, each with its own drive and
            // filePath, so a copy can name different drives on each side.
            request.Body.JSON = new JObject
            {
                { "src", new JObject
                    {
                        { "drive", srcDrive },
                        { "filePath", srcFilePath }
                    }
                },
                { "dest", new JObject
                    {
                        { "drive", dstDrive },
                        { "filePath", dstFilePath }
                    }
                },
                { "option", "Overwrite" }
            }.ToString();

            CommStatus comStatus = Process(request, out CommResponseObject response);
            CommResponseCode code = (CommResponseCode)(response?.Header?.ResponseStatus ?? -1);
            return (comStatus, code);
        }

        public (CommStatus status, CommResponseCode code) DeleteFile(string drive, string filePath)
        {
            UriPath uriPath = new UriPath("file");
            // Deletion uses DELETE on the bare "file" path, with the target given in the JSON body
            // instead of the URI.
            CommRequestObject request = CreateApiServiceRequest(Method.DELETE, uriPath);
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "filePath", filePath }
            }.ToString();

            CommStatus comStatus = Process(request, out CommResponseObject response);
            CommResponseCode code = (CommResponseCode)(response?.Header?.ResponseStatus ?? -1);
            return (comStatus, code);
        }

        /// <summary>
        /// Returns the header status as a raw long, not a CommResponseCode; -1 still marks a
        /// missing response or header.
        /// </summary>
        public (CommStatus status, long code) DeleteDirectory(string drive, string path)
        {
            UriPath uriPath = new UriPath("directory");
            CommRequestObject request = CreateApiServiceRequest(Method.DELETE, uriPath);
            // The directory path is sent under the key "filePath", the same key DeleteFile uses.
            request.Body.JSON = new JObject
            {
                { "drive", drive },
                { "filePath", path }
            }.ToString();

            CommStatus status = Process(request, out CommResponseObject response);
            long code = response?.Header?.ResponseStatus ?? -1;
            return (status, code);
        }
    }
}
