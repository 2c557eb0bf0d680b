/*
 * Builds the fixed, ordered catalogue of sample requests that Create hands out for a given client
 * type. Each private factory assembles a Newtonsoft JSON body and serializes it to text. It then
 * wraps that text in a RequestPreset together with a display name, a method, a scheme, a node, a
 * domain, a service, an endpoint, a content type and an agent. Create is a lazy iterator that
 * calls the factories in a hard-coded order and interleaves null entries and name-only
 * RequestPresets between runs of them. The routing strings live in read-only properties that the
 * factories share, so changing one property retargets every preset that reads it. The factories
 * keep no state, so each enumeration of Create builds a new set of objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VisionApiDotNet.Operation.Presets
{
    /// <summary>
    /// Holds no mutable state: every property is get-only or computed. One instance can therefore
    /// be shared, and Create can be enumerated repeatedly, each pass rebuilding all presets from
    /// the same constants.
    /// </summary>
    public class RequestPresetCreator
    {
        /// <summary>
        /// Passed unchanged as the node argument of every preset. As a get-only auto-property with
        /// an initializer it is fixed for the object's lifetime, so all presets from one instance
        /// share it.
        /// </summary>
        private string NodeId { get; } = "";
        /// <summary>
        /// Domain for most presets; the system and device presets pass SystemDomain or DeviceDomain
        /// instead. It is also one of the pieces concatenated into VisionDomainUri.
        /// </summary>
        private string VisionDomain { get; } = "vision/0";
        /// <summary>
        /// Used only by the system value, error-info, raise-error and high-temperature presets, and
        /// always paired with SystemApiService.
        /// </summary>
        private string SystemDomain { get; } = "system";
        /// <summary>
        /// Used by the eight file and directory presets, each paired with DeviceApiService.
        /// </summary>
        private string DeviceDomain { get; } = "device";

        /// <summary>
        /// Service name for almost every preset on VisionDomain. The exceptions are GET
        /// operation_mode, which uses DgCommand, and POST echo, which uses TestService.
        /// </summary>
        private string VisionApiService { get; } = "VisionApiService";
        private string VisionClientService { get; } = "VisionClientService";
        private string SystemApiService { get; } = "SystemApiService";
        private string DeviceApiService { get; } = "DeviceApiService";

        /// <summary>
        /// Service for GET operation_mode only. The presets that change the mode go through
        /// VisionApiService's action endpoint instead.
        /// </summary>
        private string DgCommand { get; } = "dg_command";
        /// <summary>
        /// Service for the POST echo preset only.
        /// </summary>
        private string TestService { get; } = "test";

        /// <summary>
        /// Expression-bodied, so the same literal is returned on each access; every preset receives
        /// this agent value.
        /// </summary>
        private string Agent => "domainLocal://lite_comm/0";
        /// <summary>
        /// Scheme argument of every preset and the prefix of VisionDomainUri.
        /// </summary>
        private string Scheme => "interDomain";
        private string VisionDomainUri => Scheme + "://" + VisionDomain + "/";

        /// <summary>
        /// Returns a lazy sequence: no preset is built until the caller enumerates, and each
        /// MoveNext runs only the next factory call. An exception inside one factory therefore
        /// surfaces mid-enumeration, after the earlier items were already yielded. The clientType
        /// is captured by the iterator and passed to every factory, so all presets in one pass
        /// share it. The yield order here is the only place that fixes the order of the resulting
        /// list.
        /// </summary>
        public IEnumerable<RequestPreset> Create(ClientType clientType)
        {
            yield return CreatePostTrigger(clientType);
            yield return CreateLockViewResult(clientType);
            yield return CreateUnlockViewResult(clientType);

            // Null entries fall between runs of presets and carry no data. Any member access on an
            // item of this sequence needs a null check first, or it throws NullReferenceException.
            yield return null;

            yield return CreateGetValue(clientType);
            yield return CreatePatchValue(clientType);

            yield return null;

            yield return CreateGetValues(clientType);
            yield return CreateGetValuesAndTypes(clientType);

            yield return null;

            yield return CreateGetReference(clientType);
            yield return CreatePatchReference(clientType);
            yield return CreateDeleteReference(clientType);

            yield return null;

            // Constructed from a name string alone, unlike the factory results, and placed
            // directly before the four image presets.
            yield return new RequestPreset("画像系");
            yield return CreateGetImage(clientType);
            yield return CreateGetCombinedImage(clientType);
            yield return CreateGetClippedImage(clientType);
            yield return CreateGetThumbnail(clientType);

            yield return null;

            yield return CreateGetAttribute(clientType);

            yield return CreateGetParse(clientType);

            yield return null;

            yield return CreateGetAction(clientType);
            yield return CreatePostAction(clientType);

            // The four mode changes below share one factory and differ only in the mode string.
            // That string becomes both the last path segment and the display-name suffix.
            yield return new RequestPreset("Operation Mode");
            yield return CreateGetOperationMode(clientType);
            yield return CreateChangeOperationMode(clientType, "Run");
            yield return CreateChangeOperationMode(clientType, "Setup");
            yield return CreateChangeOperationMode(clientType, "SetupExclusively");
            yield return CreateChangeOperationMode(clientType, "ReleasePrivilege");

            // Same pattern as the operation modes, built by CreateChangeHistoryMode with "Run",
            // "Pause" and "Clear".
            yield return new RequestPreset("History");
            yield return CreateChangeHistoryMode(clientType, "Run");
            yield return CreateChangeHistoryMode(clientType, "Pause");
            yield return CreateChangeHistoryMode(clientType, "Clear");

            yield return null;

            yield return new RequestPreset("Worksheet");
            yield return CreateWorksheetInsert(clientType);
            yield return CreateWorksheetRemove(clientType);
            yield return CreateWorksheetUpdate(clientType);

            yield return null;

            yield return new RequestPreset("Suspend");
            yield return CreateGetPeakSuspendLevel(clientType);
            yield return CreateClearPeakSuspendLevel(clientType);

            yield return null;

            // Package presets: member and capability queries, then two PATCH presets and one
            // DELETE preset.
            yield return CreateGetMembers(clientType);
            yield return CreateGetPackageMembers(clientType);
            yield return CreateGetPackageCapability(clientType);
            yield return CreatePatchPackage(clientType);
            yield return CreatePatchLocalPackage(clientType);
            yield return CreateDeletePackage(clientType);

            yield return null;

            yield return CreatePostEcho(clientType);

            yield return null;

            yield return CreatePostCheck(clientType);

            yield return null;

            yield return CreateGetGraphic(clientType);
            yield return CreateGetGraphics(clientType);
            yield return CreateGetGraphicMultiplePackages(clientType);
            yield return CreateGetGraphicMultiplePackagesVer2(clientType);

            yield return null;

            yield return CreateGetBinary(clientType);

            yield return null;

            // The two system value presets reuse the endpoint name "value" but target SystemDomain
            // and SystemApiService.
            yield return CreateGetSystemValue(clientType);
            yield return CreatePatchSystemValue(clientType);
            
            yield return null;

            yield return new RequestPreset("Error");
            yield return CreateGetSystemErrorInfo(clientType);
            yield return CreateClearSystemErrorInfo(clientType);
            yield return CreateRaiseSystemError(clientType);
            yield return CreateGetHighTemperatureInfo(clientType);
            yield return CreateResolveHighTemperature(clientType);

            yield return null;

            // Heads the eight device-domain presets. CreateRenameDirectory is the last item
            // yielded, so presets appended after it land at the end of the list.
            yield return new RequestPreset("Deviceファイル操作");
            yield return CreateGetDeviceFileList(clientType);
            yield return CreateDeleteFile(clientType);
            yield return CreateUploadDirectory(clientType);
            yield return CreateDownloadDirectory(clientType);
            yield return CreateUploadFile(clientType);
            yield return CreateDownloadFile(clientType);
            yield return CreateMoveDirectory(clientType);
            yield return CreateRenameDirectory(clientType);
        }

        /// <summary>
        /// An empty JObject serializes to {} even with Formatting.Indented, so this body is that
        /// two-character text. The same holds for every factory below that starts from new
        /// JObject().
        /// </summary>
        private RequestPreset CreatePostTrigger(ClientType clientType)
        {
            var param = new JObject();
            // Argument order shared by every factory: display name, client type, method, scheme,
            // node, domain, service, endpoint, content type, agent, then body text. Most of these
            // are strings, so swapping two of them still compiles; keep this order when adding a
            // preset.
            return new RequestPreset("POST trigger", clientType, CommMethod.POST,  Scheme, NodeId, VisionDomain,
                           VisionApiService, "trigger", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Same empty-body shape as POST trigger; only the display name and endpoint differ.
        /// </summary>
        private RequestPreset CreateLockViewResult(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("POST lock_view_result", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                              VisionApiService, "lock_view_result", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Int64.MaxValue is written into the JSON as the integer 9223372036854775807, as a number
        /// rather than a string. The same value appears in the value, values, attribute, members,
        /// binary and system value bodies.
        /// </summary>
        private RequestPreset CreateUnlockViewResult(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "VisionRepositoryRevisionNumber" },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("POST unlock_view_result", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                              VisionApiService, "unlock_view_result", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Collection-initializer entries call JObject.Add, which throws ArgumentException on a
        /// repeated key. A second "path" entry here would therefore fail while Create is being
        /// enumerated.
        /// </summary>
        private RequestPreset CreateGetValue(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "GetValueDefinition" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
                { "revisionNumber", Int64.MaxValue },
            };
            // Formatting.Indented produces multi-line text with Json.NET's default two-space
            // indentation, one property per line.
            return new RequestPreset("GET value", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "value", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Sends path, revisionNumber and resolution "RATIO_1_1". The combined and clipped image
        /// presets below repeat the resolution value but use the key "revision" instead.
        /// </summary>
        private RequestPreset CreateGetImage(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "VisionGetImage" },
                { "path", "Local[0001].Output.background" },
                { "revisionNumber", Int64.MaxValue },
                { "resolution", "RATIO_1_1" },
            };
            return new RequestPreset("GET image", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "image", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Builds a background path, a foreground array of two {path} objects and a rectangle given
        /// by two corner points. With upperLeft (150,150) and lowerRight (350,350), the corners
        /// differ by 200 in both x and y.
        /// </summary>
        private RequestPreset CreateGetCombinedImage(ClientType clientType)
        {
            // Each foreground entry uses the indexer initializer, which assigns the key rather
            // than calling Add, so a repeated key would overwrite instead of throwing.
            JArray foregrounds = new JArray();
            foregrounds.Add(
                new JObject
                {
                    ["path"] = "Tool[0001].Output.FilteredImage",
                });
            foregrounds.Add(
                new JObject
                {
                    ["path"] = "Tool[0002].Output.ContrastImage",
                });

            JObject ul = new JObject
            {
                { "x", 150 },
                { "y", 150 },
            };
            JObject lr = new JObject
            {
                { "x", 350 },
                { "y", 350 },
            };

            // The foreground JArray is nested directly in the body, so the serialized text
            // contains an array of two objects under "foreground". The corner objects appear under
            // "upperLeft" and "lowerRight".
            var param = new JObject
            {
                { "schemaType", "VisionGetCombinedImage" },
                { "revision", Int64.MaxValue },
                { "resolution", "RATIO_1_1" },
                { "background", "Tool[0000][0000].Output.Camera[0].Normal.Image" },
                { "foreground", foregrounds },
                { "upperLeft", ul },
                { "lowerRight", lr },
            };
            return new RequestPreset("GET combinedImage", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "combinedImage", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Uses the same corner values as the combined-image preset but builds its own objects. It
        /// has a single path and no foreground list.
        /// </summary>
        private RequestPreset CreateGetClippedImage(ClientType clientType)
        {
            JObject ul = new JObject
            {
                { "x", 150 },
                { "y", 150 },
            };
            JObject lr = new JObject
            {
                { "x", 350 },
                { "y", 350 },
            };

            var param = new JObject
            {
                { "schemaType", "VisionGetClippedImage" },
                { "revision", Int64.MaxValue },
                { "resolution", "RATIO_1_1" },
                { "path", "Tool[0000][0000].Output.Camera[0].Normal.Image" },
                { "upperLeft", ul },
                { "lowerRight", lr },
            };
            return new RequestPreset("GET clippedImage", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "clippedImage", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Only this factory serializes with Formatting.None, so its body is one compact line such
        /// as {"schemaType":"VisionHistoryThumbnailsRequest",...,"width":100,"height":100,...}
        /// while the others are indented. Its endpoint "history/thumbnails" contains a slash, as do
        /// several endpoints further down.
        /// </summary>
        private RequestPreset CreateGetThumbnail(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "VisionHistoryThumbnailsRequest" },
                { "condition", "" },
                { "image", "Tool[0000][0000].Output.Camera[0].Normal.Image" },
                { "width", 100 },
                { "height", 100 },
                { "start_index", 0 },
                { "number", 10 },
            };
            return new RequestPreset("GET thumbnails", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "history/thumbnails", ContentType.JSON, Agent,
                              param.ToString(Formatting.None));
        }
        /// <summary>
        /// Uses the same path as GET value. value is the string "150", so the JSON carries "150" in
        /// quotes rather than the number 150.
        /// </summary>
        private RequestPreset CreatePatchValue(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "AppVisionSchemaMnemonicValue" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
                { "value", "150" },
            };
            return new RequestPreset("PATCH value", clientType, CommMethod.PATCH, Scheme, NodeId, VisionDomain,
                               VisionApiService, "value", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Sends four {path} objects in one array. The initializer order (Width, Height, Center.X,
        /// Center.Y) is the order in the serialized JSON.
        /// </summary>
        private RequestPreset CreateGetValues(ClientType clientType)
        {
            JArray paths = new JArray
            {
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Width",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Height",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Center.X",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Center.Y",
                },
            };

            var param = new JObject
            {
                { "schemaType", "GetValues" },
                { "paths", paths },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET values", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "values", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The body is built exactly like GET values, including schemaType "GetValues". The two
        /// presets differ only in display name and the endpoint "values_and_types". Each factory
        /// builds its own array, so editing one leaves the other unchanged.
        /// </summary>
        private RequestPreset CreateGetValuesAndTypes(ClientType clientType)
        {
            JArray paths = new JArray
            {
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Width",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Height",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Center.X",
                },
                new JObject
                {
                    ["path"] = "Tool[2].Input.Region.Shape.Center.Y",
                },
            };

            var param = new JObject
            {
                { "schemaType", "GetValues" },
                { "paths", paths },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET values_and_types", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "values_and_types", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The three reference presets share one path. GET and DELETE send only schemaType and
        /// path, while PATCH adds a reference string.
        /// </summary>
        private RequestPreset CreateGetReference(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ReferenceGetParam" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
            };
            return new RequestPreset("GET reference", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "reference", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The reference value "A1" is also the address used by the worksheet insert and remove
        /// presets below.
        /// </summary>
        private RequestPreset CreatePatchReference(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ReferencePatchParam" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
                { "reference", "A1" },
            };
            return new RequestPreset("PATCH reference", clientType, CommMethod.PATCH, Scheme, NodeId, VisionDomain,
                               VisionApiService, "reference", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Sent with CommMethod.DELETE and a JSON body, like the other DELETE presets in this
        /// class.
        /// </summary>
        private RequestPreset CreateDeleteReference(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ReferenceDeleteParam" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
            };
            return new RequestPreset("DELETE reference", clientType, CommMethod.DELETE, Scheme, NodeId, VisionDomain,
                               VisionApiService, "reference", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Identical body to GET value; only the endpoint "attribute" and the display name differ.
        /// </summary>
        private RequestPreset CreateGetAttribute(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "GetValueDefinition" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET attribute", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "attribute", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// GET action and POST action address the same path; only schemaType and the method change.
        /// </summary>
        private RequestPreset CreateGetAction(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "AppVisionSchemaMnemonicPath" },
                { "path", "CameraDevice.param.cameraDevice.setConnectCamera" },
            };
            return new RequestPreset("GET action", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The "action" endpoint is shared with the operation-mode, history and worksheet presets.
        /// All of them POST to it with different schemaType and path values.
        /// </summary>
        private RequestPreset CreatePostAction(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ScmActionNoParameterOperationDefinition" },
                { "path", "CameraDevice.param.cameraDevice.setConnectCamera" },
            };
            return new RequestPreset("POST action", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The only preset routed through DgCommand, sent with an empty {} body.
        /// </summary>
        private RequestPreset CreateGetOperationMode(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET operation_mode", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               DgCommand, "operation_mode", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// For mode "Setup" this yields the name "POST OperationMode.Setup" and the path
        /// "Misc.Input.OperationMode.Setup". The mode is concatenated without checks: any string is
        /// accepted, and null produces a name and path that end in "OperationMode.".
        /// </summary>
        private RequestPreset CreateChangeOperationMode(ClientType clientType, string mode)
        {
            var param = new JObject
            {
                { "schemaType", "ScmActionNoParameterOperationDefinition" },
                { "path", "Misc.Input.OperationMode." + mode },
            };
            return new RequestPreset("POST OperationMode." + mode, clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Mirrors CreateChangeOperationMode with the History prefix: mode "Pause" gives path
        /// "Misc.Input.History.Pause" and name "POST History.Pause". A null mode likewise leaves
        /// the path ending in "History.".
        /// </summary>
        private RequestPreset CreateChangeHistoryMode(ClientType clientType, string mode)
        {
            var param = new JObject
            {
                { "schemaType", "ScmActionNoParameterOperationDefinition" },
                { "path", "Misc.Input.History." + mode },
            };
            return new RequestPreset("POST History." + mode, clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// formula is the string "0", not the number 0, so it is quoted in the JSON.
        /// </summary>
        private RequestPreset CreateWorksheetInsert(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ActionWorksheetInsert" },
                { "path", "Worksheet.Input.Worksheet.Insert" },
                { "address", "A1" },
                { "formula", "0" }
            };
            return new RequestPreset("POST Worksheet Insert", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        private RequestPreset CreateWorksheetRemove(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ActionWorksheetRemove" },
                { "path", "Worksheet.Input.Worksheet.Remove" },
                { "address", "A1" }
            };
            return new RequestPreset("POST Worksheet Remove", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// data carries a file name as a plain string. This factory opens no file, so the body
        /// holds only the text WorksheetUpdateData.json.
        /// </summary>
        private RequestPreset CreateWorksheetUpdate(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ActionWorksheetUpdate" },
                { "path", "Worksheet.Input.Worksheet.Update" },
                { "data", "WorksheetUpdateData.json" }
            };
            return new RequestPreset("POST Worksheet Update", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "action", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Both suspend presets send {} and use the slash-separated endpoints
        /// "peak_suspend_level/get" and "peak_suspend_level/clear". The first is sent as GET and
        /// the second as POST.
        /// </summary>
        private RequestPreset CreateGetPeakSuspendLevel(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET peakSuspendMode", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "peak_suspend_level/get", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        private RequestPreset CreateClearPeakSuspendLevel(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("POST peakSuspendMode Clear", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "peak_suspend_level/clear", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Uses the same schemaType as GET action, with the path used by the value presets, sent to
        /// the "parse" endpoint.
        /// </summary>
        private RequestPreset CreateGetParse(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "AppVisionSchemaMnemonicPath" },
                { "path", "Tool[2].Input.Region.Shape.Height" },
            };
            return new RequestPreset("GET parse", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "parse", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Uses the GetValueDefinition body of GET value, but with the bare path "Tool[2]" and no
        /// field suffix.
        /// </summary>
        private RequestPreset CreateGetMembers(ClientType clientType)
        {

            var param = new JObject
            {
                { "schemaType", "GetValueDefinition" },
                { "path", "Tool[2]" },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET members", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "members", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// package_members and package_capability both take empty bodies.
        /// </summary>
        private RequestPreset CreateGetPackageMembers(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET package_members", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "package_members", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }

        private RequestPreset CreateGetPackageCapability(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET package_capability", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "package_capability", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Both PATCH package presets send directoryIndex as the JSON integer -1. They differ in
        /// packageType, package and endpoint.
        /// </summary>
        private RequestPreset CreatePatchPackage(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "VisionCreatePackageStringRequest" },
                { "packageType", "Stain" },
                { "package", "Tool[2]" },
                { "directoryIndex", -1 }
            };
            return new RequestPreset("PATCH package", clientType, CommMethod.PATCH, Scheme, NodeId, VisionDomain,
                               VisionApiService, "package", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        private RequestPreset CreatePatchLocalPackage(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "VisionCreatePackageStringRequest" },
                { "packageType", "ImageView" },
                { "package", "Local[0]" },
                { "directoryIndex", -1 }
            };
            return new RequestPreset("PATCH local_package", clientType, CommMethod.PATCH, Scheme, NodeId, VisionDomain,
                               VisionApiService, "local_package", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Sends only schemaType and package, where package is the same "Tool[2]" value that PATCH
        /// package uses.
        /// </summary>
        private RequestPreset CreateDeletePackage(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "AppVisionSchemaMnemonicPackage" },
                { "package", "Tool[2]" },
            };
            return new RequestPreset("DELETE package", clientType, CommMethod.DELETE, Scheme, NodeId, VisionDomain,
                               VisionApiService, "package", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// eventArg2 is a double, so it serializes as 5.6, while eventArg1 and eventArg3 are the
        /// integers 5 and 6.
        /// </summary>
        private RequestPreset CreatePostEcho(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "XfwSchemaTestEvent" },
                { "eventArg1",  5 },
                { "eventArg2",  5.6 },
                { "eventArg3",  6 },
            };
            return new RequestPreset("POST echo", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               TestService, "echo", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Builds two path/value setting objects whose values are strings ("true" and "4"), puts
        /// them in a settings array and nests that array in the body. revisionNumber here is the
        /// literal integer 8, not Int64.MaxValue as in the value presets.
        /// </summary>
        private RequestPreset CreateGetGraphic(ClientType clientType)
        {
            var designSettingValue = new JObject
            {
                { "path", "Tool[5].Input.Graphic.PrimaryTarget.Position.X.Visible" },
                { "value", "true" }
            };

            var designSettingpresetSize = new JObject
            {
                { "path", "Tool[5].Input.Graphic.PrimaryTarget.Size" },
                { "value", "4" }
            };

            var settings = new JArray
            {
                designSettingValue,
                designSettingpresetSize
            };

            var param = new JObject
            {
                { "schemaType", "GetGraphicConfiguration" },
                { "path", "Tool[5].Output.Graphic.PrimaryTarget" },
                { "revisionNumber", 8 },
                { "externalId", "qwerty12345" },
                { "settings", settings }
            };
            return new RequestPreset("GET graphic", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "graphic", ContentType.JSON, Agent,
                               param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Same revisionNumber and externalId as GET graphic, but with no settings and a path that
        /// stops at "Tool[5]".
        /// </summary>
        private RequestPreset CreateGetGraphics(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "GetGraphicsConfiguration" },
                { "path", "Tool[5]" },
                { "revisionNumber", 8 },
                { "externalId", "qwerty12345" }
            };
            return new RequestPreset("GET graphics", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "graphics", ContentType.JSON, Agent,
                               param.ToString(Formatting.Indented));
        }
        
        /// <summary>
        /// Lists two packages as {package} objects. The JSON array keeps the initializer order:
        /// Tool[5], then Tool[51].
        /// </summary>
        private RequestPreset CreateGetGraphicMultiplePackages(ClientType clientType)
        {
            var designSetting1 = new JObject
            {
                { "package", "Tool[5]" }
            };

            var designSetting2 = new JObject
            {
                { "package", "Tool[51]" }
            };

            var packages = new JArray
            {
                designSetting1,
                designSetting2
            };

            var param = new JObject
            {
                { "schemaType", "GetGraphicMultiplePackagesConfiguration" },
                { "revisionNumber", 8 },
                { "externalId", "qwerty12345" },
                { "packages", packages }
            };
            return new RequestPreset("GET graphic_multiple_packages", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "graphic_multiple_packages", ContentType.JSON, Agent,
                               param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// The body is built exactly as in CreateGetGraphicMultiplePackages; only the name and the
        /// endpoint carry the _ver2 suffix.
        /// </summary>
        private RequestPreset CreateGetGraphicMultiplePackagesVer2(ClientType clientType)
        {
            var designSetting1 = new JObject
            {
                { "package", "Tool[5]" }
            };

            var designSetting2 = new JObject
            {
                { "package", "Tool[51]" }
            };

            var packages = new JArray
            {
                designSetting1,
                designSetting2
            };

            var param = new JObject
            {
                { "schemaType", "GetGraphicMultiplePackagesConfiguration" },
                { "revisionNumber", 8 },
                { "externalId", "qwerty12345" },
                { "packages", packages }
            };
            return new RequestPreset("GET graphic_multiple_packages_ver2", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "graphic_multiple_packages_ver2", ContentType.JSON, Agent,
                               param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Same body shape as GET value, but routed to SystemDomain and SystemApiService with a
        /// system-side path.
        /// </summary>
        private RequestPreset CreateGetSystemValue(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "GetValueDefinition" },
                { "path", "IoProperty.Input.EtherNetIp.ConnectionParams.IpAddress" },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET value (system)", clientType, CommMethod.GET, Scheme, NodeId, SystemDomain,
                               SystemApiService, "value", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// value is the string "100", quoted in the JSON.
        /// </summary>
        private RequestPreset CreatePatchSystemValue(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "AppVisionSchemaMnemonicValue" },
                { "path", "IoProperty.Input.EtherNetIp.ConnectionParams.IpAddress" },
                { "value", "100" },
            };
            return new RequestPreset("PATCH value (system)", clientType, CommMethod.PATCH, Scheme, NodeId, SystemDomain,
                               SystemApiService, "value", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The GetValueDefinition body, sent to the "binary" endpoint.
        /// </summary>
        private RequestPreset CreateGetBinary(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "GetValueDefinition" },
                { "path", "Local[0].Output.histogramPtr" },
                { "revisionNumber", Int64.MaxValue },
            };
            return new RequestPreset("GET binary", clientType, CommMethod.GET, Scheme, NodeId, VisionDomain,
                               VisionApiService, "binary", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// packageId and version are both strings, so version is written as "1.0" in quotes.
        /// </summary>
        private RequestPreset CreatePostCheck(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "CheckErrorRequest" },
                { "packageId", "Tool[2]" },
                { "version", "1.0" },
            };
            return new RequestPreset("POST check", clientType, CommMethod.POST, Scheme, NodeId, VisionDomain,
                               VisionApiService, "check", ContentType.JSON, Agent,
                             param.ToString(Formatting.Indented));
        }
        private RequestPreset CreateGetSystemErrorInfo(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET error_info", clientType, CommMethod.GET, Scheme, NodeId, SystemDomain,
                               SystemApiService, "error_info", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// domainIndex and errorIndex are the strings "0" here. CreateRaiseSystemError sends
        /// domainIndex as the integer 0, so the two bodies use different JSON types for the same
        /// key.
        /// </summary>
        private RequestPreset CreateClearSystemErrorInfo(ClientType clientType)
        {
            var param = new JObject
            {
                { "schemaType", "ClearSystemErrorInfoRequest" },
                { "domainIndex", "0" },
                { "errorIndex", "0" }
            };
            return new RequestPreset("DELETE error_info", clientType, CommMethod.DELETE, Scheme, NodeId, SystemDomain,
                               SystemApiService, "error_info", ContentType.JSON, Agent,
                              param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// new JArray(0, 0, 0) uses the params constructor and yields a three-element integer
        /// array. Formatting.Indented writes each element of that array on its own line.
        /// </summary>
        private RequestPreset CreateRaiseSystemError(ClientType clientType)
        {
            var param = new JObject
            {
                {"schemaType", "RaiseSystemErrorRequest"},
                {"errorId", 10150},
                {"domainIndex", 0},
                {"param", new JArray(0, 0, 0)}
            };
            return new RequestPreset("POST raise_system_error", clientType, CommMethod.POST, Scheme, NodeId, SystemDomain,
                SystemApiService, "raise_system_error", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Empty {} body sent as GET to the system domain.
        /// </summary>
        private RequestPreset CreateGetHighTemperatureInfo(ClientType clientType)
        {
            var param = new JObject();
            return new RequestPreset("GET high_temperature_info", clientType, CommMethod.GET, Scheme, NodeId, SystemDomain,
                SystemApiService, "high_temperature_info", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// isHighTemperature is sent as the integer 0, not as a JSON boolean.
        /// </summary>
        private RequestPreset CreateResolveHighTemperature(ClientType clientType)
        {
            var param = new JObject {
                {"schemaType", "HighTemperatureEvent"},
                {"type", "Controller"},
                {"isHighTemperature", 0}
            };
            return new RequestPreset("POST resolve_high_temperature", clientType, CommMethod.POST, Scheme, NodeId,
                SystemDomain, SystemApiService, "resolve_high_temperature", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The device presets set their keys through the indexer, which assigns rather than calling
        /// Add, so a repeated key here would silently keep the last value. maxNumPerLevel is the
        /// integer 30000.
        /// </summary>
        private RequestPreset CreateGetDeviceFileList(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["path"] = "",
                ["searchOption"] = "AllFile",
                ["maxNumPerLevel"] = 30000
            };
            return new RequestPreset("GET /file/list", clientType, CommMethod.GET, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "file/list", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Targets "tmp.bmp" on drive D, the same device path that the upload and download file
        /// presets use.
        /// </summary>
        private RequestPreset CreateDeleteFile(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["filePath"] = "tmp.bmp",
            };
            return new RequestPreset("DELETE /file", clientType, CommMethod.DELETE, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "file", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// src and dest are nested objects with the same drive/filePath shape; only filePath
        /// differs, "temp" versus "moved".
        /// </summary>
        private RequestPreset CreateMoveDirectory(ClientType clientType)
        {
            var param = new JObject
            {
                ["src"] = new JObject
                {
                    ["drive"] = "D",
                    ["filePath"] = "temp",
                },
                ["dest"] = new JObject
                {
                    ["drive"] = "D",
                    ["filePath"] = "moved",
                },
                ["option"] = "Fail",
            };
            return new RequestPreset("POST /directory/move", clientType, CommMethod.POST, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "directory/move", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Uses a flat oldPath/newPath pair on one drive instead of the nested src/dest objects of
        /// the move preset, and is sent as PATCH rather than POST.
        /// </summary>
        private RequestPreset CreateRenameDirectory(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["oldPath"] = "temp",
                ["newPath"] = "rename",
                ["option"] = "Fail",
            };
            return new RequestPreset("PATCH /directory", clientType, CommMethod.PATCH, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "directory", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        
        private RequestPreset CreateUploadDirectory(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["filePath"] = "temp",
                ["clientPath"] = @"C:\temp\upload",
                ["option"] = "Fail",
            };
            return new RequestPreset("POST /directory/upload", clientType, CommMethod.POST, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "directory/upload", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// Mirrors the upload-directory preset with the same device path "temp", but with a client
        /// path ending in download.
        /// </summary>
        private RequestPreset CreateDownloadDirectory(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["filePath"] = "temp",
                ["clientPath"] = @"C:\temp\download",
                ["option"] = "Fail",
            };
            return new RequestPreset("POST /directory/download", clientType, CommMethod.POST, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "directory/download", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }

        /// <summary>
        /// The upload and download file presets share the device path "tmp.bmp"; their client paths
        /// end in tmp.bmp and tmpdown.bmp respectively.
        /// </summary>
        private RequestPreset CreateUploadFile(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["filePath"] = "tmp.bmp",
                ["clientPath"] = @"C:\temp\tmp.bmp",
                ["option"] = "Fail",
            };
            return new RequestPreset("POST /file/upload", clientType, CommMethod.POST, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "file/upload", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
        /// <summary>
        /// The last factory. Like the other upload, download, move and rename presets, it sets
        /// option to "Fail" and is sent as POST with a JSON body.
        /// </summary>
        private RequestPreset CreateDownloadFile(ClientType clientType)
        {
            var param = new JObject
            {
                ["drive"] = "D",
                ["filePath"] = "tmp.bmp",
                ["clientPath"] = @"C:\temp\tmpdown.bmp",
                ["option"] = "Fail",
            };
            return new RequestPreset("POST /file/download", clientType, CommMethod.POST, Scheme, NodeId, DeviceDomain,
                DeviceApiService, "file/download", ContentType.JSON, Agent,
                param.ToString(Formatting.Indented));
        }
    }
}
