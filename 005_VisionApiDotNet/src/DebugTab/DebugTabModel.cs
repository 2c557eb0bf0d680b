using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;

namespace VisionApiDotNet.DebugTab
{
    public class DebugTabModel
    {
        /// <summary>
        /// Created once and never replaced, so the view bound in Initialize keeps seeing every
        /// value the Update methods write.
        /// </summary>
        private DebugTabViewModel vm = new DebugTabViewModel();
        public DebugTabViewModel VM { get { return vm; } }
        /// <summary>
        /// Process calls this with no null check, so methods that skip the null guard need it set
        /// before they run.
        /// </summary>
        public ICommMarshalObject CommMarshalObject { get; set; }

        /// <summary>
        /// Shift_JIS comes from the code pages provider on .NET.
        /// </summary>
        static DebugTabModel()
        {
            // Runs once, before any instance is used, so that Decode and both Export*File methods
            // can get the Shift_JIS encoding by name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public void Initialize(DebugTabView view)
        {
            view.DataContext = vm;
        }
        /// <summary>
        /// Maps the numeric DeviceId of each firmware entry to a label, and ConvertFirmwareVersion
        /// prints the member name itself. UPD_DEV_TYPE_NUM implicitly takes 35, so Enum.IsDefined
        /// also accepts -1, 34 and 35 and prints them by name.
        /// </summary>
        private enum UpdDevType
        {
            UPD_DEV_TYPE_UNDEFINED = -1,            // 未定義
            UPD_DEV_TYPE_CTRL_PROGRAM = 0,          // コントローラ プログラム
            UPD_DEV_TYPE_HCAM_PROGRAM = 1,          // カメラ プログラム
            UPD_DEV_TYPE_CAMUNIT_FPGA_NML = 2,      // カメラ通信部 FW 通常
            UPD_DEV_TYPE_CAMUNIT_FPGA_V141 = 3,     // カメラ通信部 FW V1.41
            UPD_DEV_TYPE_CAMUNIT_FPGA_V133_SPARTAN6 = 4,// カメラ通信部 FW V1.33 開発用
            UPD_DEV_TYPE_CAMUNIT_FPGA_V133_ARTIX7 = 5,  // カメラ通信部 V1.33（Artix7）
            UPD_DEV_TYPE_CAMUNIT_FPGA_E100G = 6,        // カメラ通信部 FPGA ECL-100G
            UPD_DEV_TYPE_LIGHTUNIT_FPGA_NML = 7,        // ライトユニットFPGA 通常
            UPD_DEV_TYPE_LIGHTUNIT_FPGA_V133 = 8,       // ライトユニットFPGA V1.33
            UPD_DEV_TYPE_LIGHTUNIT_CALIB_NML = 9,       // ライトユニットLCAリニアリティ補正 通常
            UPD_DEV_TYPE_CCLINKUNIT_FPGA = 10,          // CC-Linkのネットワークインターフェースモジュール用FPGA
            UPD_DEV_TYPE_CAMERA_FPGA_V133_8K = 11,      // カメラFPGA Ver 1.33 8192 x 4096 画素
            UPD_DEV_TYPE_CAMERA_FPGA_V133_4K = 12,      // カメラFPGA Ver 1.33 4096 x 4096 画素
            UPD_DEV_TYPE_CAMERA_FPGA_LJV = 13,          // カメラFPGA Ver 1.101 LJVカメラ
            UPD_DEV_TYPE_CAMERA_FW_RP   = 14,           // カメラファームウェア Raspberry Pi
            UPD_DEV_TYPE_CAMERA_FPGA_V151_VGA = 15,     // カメラFPGA Ver 1.51 CMV VGA
            UPD_DEV_TYPE_CAMERA_FPGA_V151_MEGA = 16,    // カメラFPGA Ver 1.51 CMV 2M/4M
            UPD_DEV_TYPE_CAMERA_FPGA_V162_IMX = 17,     // カメラFPGA Ver 1.52 IMXカメラ
            UPD_DEV_TYPE_CAMERA_FPGA_V162_CMV = 18,     // カメラFPGA Ver 1.52 CMVカメラ
            UPD_DEV_TYPE_CAMERA_FPGA_V162_2M = 19,      // カメラFPGA Ver 1.52 EV76 2Mカメラ (Intel)
            UPD_DEV_TYPE_CAMERA_FPGA_V162_SLOW_VGA = 20,    // カメラFPGA Ver 1.52 EV76 高速VGAカメラ (Intel)
            UPD_DEV_TYPE_CAMERA_FPGA_V162_SLOW_VGA_S = 21,  // カメラFPGA Ver 1.52 EV76 高速VGAカメラ Slim (Intel)
            UPD_DEV_TYPE_CAMERA_FPGA_V162_SLOW_2M = 22, // カメラFPGA Ver 1.52 EV76 低速2Mカメラ (Intel)
            UPD_DEV_TYPE_CAMERA_FW_XT = 23,             // カメラファームウェア CS-X1 RP+2M
            UPD_DEV_TYPE_CAMERA_FPGA_V181_21M = 24,     // カメラFPGA Ver 1.81 2.1MpixカメラVer1.0対象
            UPD_DEV_TYPE_CAMERA_FPGA_V181_64M = 25,     // カメラFPGA Ver 1.81 6.4MpixカメラVer1.0対象
            UPD_DEV_TYPE_LIGHT_FPGA_V133 = 26,      // ライトユニットFPGA V1.33
            UPD_DEV_TYPE_ETHERCATUNIT_FPGA = 27,        // EtherCATユニットFPGA
            UPD_DEV_TYPE_ETHERNETIPUNIT_FPGA = 28,      // EtherNet/IPユニットFPGA
            UPD_DEV_TYPE_PROFINETUNIT_FPGA= 29,//!< PROFINET ユニット FPGA
            UPD_DEV_TYPE_CAMERA_FPGA_V192_IMX_GEN2= 30,//!< IMXカメラ FPGA Ver.1.92対象
            UPD_DEV_TYPE_CAMERA_FPGA_V192_IMX_GEN4= 31,//!< EV4230カメラ FPGA Ver.1.92対象
            UPD_DEV_TYPE_CAMERA_FW_V213= 32,//!< カメラファームウェア V2.13
            UPD_DEV_TYPE_V222_SUB_SOC= 33,//!< V2.22用 内蔵 SoC FW
            UPD_DEV_TYPE_DUMMY      = 34,//!< UpdDevType下限確認用ダミー要素。他の値
            UPD_DEV_TYPE_NUM                            // 有効な種別数
        }


        /// <summary>
        /// Produces one line per entry, joined with CRLF. For example, DeviceId 1 with Version
        /// "2.0" becomes "UPD_DEV_TYPE_HCAM_PROGRAM : 2.0", and an undefined id 99 becomes
        /// "unknown(99) : 2.0". An empty list yields an empty string.
        /// </summary>
        private string ConvertFirmwareVersion(List<DeviceFirmwareVersion> list)
        {
            StringBuilder builder = new StringBuilder();
            foreach (DeviceFirmwareVersion item in list)
            {
                // The separator goes in only before the second and later entries, so the text has
                // no trailing line break.
                if( builder.Length > 0)
                {
                    builder.Append("\r\n");
                }
                if (Enum.IsDefined(typeof(UpdDevType), item.DeviceId)) {
                    UpdDevType type = (UpdDevType)item.DeviceId;
                    builder.Append(type.ToString() + @" : " + item.Version);
                }
                else
                {
                    builder.Append(string.Format("unknown({0}) : {1}", item.DeviceId, item.Version));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns silently when no connection is set, so the tab can call this before setup.
        /// Otherwise it copies one snapshot of debug fields into the view model.
        /// </summary>
        public void Update()
        {
            if (CommMarshalObject == null)
            {
                return;
            }
            VisionDebugInformation information;
            CommMarshalObject.GetVisionDebugInformation(out information);
            vm.ClientProjectVersion = information.ClientProjectVersion;
            vm.ClientSchemaVersion = information.ClientSchemaVersion;
            vm.HardwareInformation = information.HardwareInformation;
            vm.HardwareMode = information.HardwareMode;
            vm.ServerSchemaVersion = information.ServerSchemaVersion;
            vm.BoardVersion = information.BoardVersion;
        }
        /// <summary>
        /// Kept apart from Update. Only the firmware list is refreshed here and reformatted by
        /// ConvertFirmwareVersion.
        /// </summary>
        public void UpdateFirmwareVersion()
        {
            if (CommMarshalObject == null)
            {
                return;
            }
            VisionDebugInformation information;
            CommMarshalObject.GetFirmwareVersionInformation(out information);
            vm.FirmwareVersion = ConvertFirmwareVersion(information.FirmwareVersions);
        }

        /// <summary>
        /// Appends "title= result" to the JIG text, adding a newline first unless the text is empty
        /// or already ends with one. For example, JIG "A= 1" with title "B" becomes "A= 1\nB= "
        /// followed by the server result, or by the failure text from GetHardwareInformation.
        /// </summary>
        public void UpdateJigCommand(string title, string command)
        {
            if (!String.IsNullOrEmpty(vm.JIG) && !vm.JIG.EndsWith("\n"))
            {
                vm.JIG += "\n";
            }
            vm.JIG += title +  "= ";
            vm.JIG += GetHardwareInformation(command);
        }
        public void ClearJig()
        {
            vm.JIG = String.Empty;
        }

        /// <summary>
        /// Locks server results for one enabled target, with an empty history_target and -1 prior
        /// and revision, and returns the revisionNumber from the reply. -1 means failure: either a
        /// non-200 status or any exception from the request, the parse or the field read.
        /// </summary>
        private long LockServerResult()
        {
            try
            {
                var targetArray = new JArray();
                var target = new JObject()
                {
                    ["enabled"] = true,
                    ["history_target"] = "",
                    ["history_prior"] = -1,
                    ["history_revision"] = -1
                };
                targetArray.Add(target);
                var parameter = new JObject()
                {
                    ["schemaType"] = "VisionServerResultLockParamImpl",
                    ["targets"] = targetArray
                };

                var result = Process(CommMethod.POST, "vision/0", "VisionServerService/lock_results", parameter);
                if( result.Header.ResponseStatus != 200)
                {
                    return -1;
                }
                var responseJsonObj = JObject.Parse(result.Body.JSON);
                return responseJsonObj["revisionNumber"].Value<long>();
            }
            catch 
            {
                return -1;
            }
        }
        /// <summary>
        /// Releases the lock taken by LockServerResult with an empty body. All exceptions are
        /// swallowed, so the caller gets no report of failure.
        /// </summary>
        private void UnlockServerResult()
        {
            try
            {
                var parameter = new JObject();
                var result = Process(CommMethod.POST, "vision/0", "VisionServerService/unlock_results", parameter);
                var b = result.Header.ResponseStatus;
            }
            catch
            {
            }
        }
            /// <summary>
            /// Sends a GET to package_results, pinned to the revision from LockServerResult by
            /// number. It swallows every exception, so ExportServerResult still reaches
            /// UnlockServerResult afterwards.
            /// </summary>
            private void GetPackageResults(long revision)
        {
            try
            {
                var parameter = new JObject()
                {
                    ["repositoryRevision"] = new JObject()
                    {
                        ["revisionKind"] = "NUMBER",
                        ["number"] = revision
                    },
                    ["loadSettingRevision"] = new JObject()
                    {
                        ["number"] = 1000000
                    }
                };

                var result = Process(CommMethod.GET, "vision/0", "VisionServerService/package_results", parameter);
                var b = result.Header.ResponseStatus;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same -1 convention as LockServerResult, but it locks the view result on VisionApiService
        /// with an empty body.
        /// </summary>
        private long LockResult()
        {
            try
            {
                var parameter = new JObject();

                var result = Process(CommMethod.POST, "vision/0", "VisionApiService/lock_view_result", parameter);
                if (result.Header.ResponseStatus != 200)
                {
                    return -1;
                }
                var responseJsonObj = JObject.Parse(result.Body.JSON);
                return responseJsonObj["revisionNumber"].Value<long>();
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Sends the revision number to unlock_view_result. Exceptions are swallowed, so it can be
        /// called from a finally block without masking the original error.
        /// </summary>
        private void UnlockResult(long revisionNumber = -1)
        { 
            try
            {
                var parameter = new JObject()
                {
                    ["schemaType"] = "VisionRepositoryRevisionNumber",
                    ["revisionNumber"] = revisionNumber
                };
                var result = Process(CommMethod.POST, "vision/0", "VisionApiService/unlock_view_result", parameter);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reads only the view model, with no new queries, so Update, UpdateFirmwareVersion and JIG
        /// commands must already have filled the fields. The assembled text goes to the clipboard.
        /// </summary>
        public void ExportInformation()
        {
            if (CommMarshalObject == null)
            {
                MessageBox.Show("デバッグ実装漏れ：通信が未設定");
                return;
            }

            StringBuilder allInformationBuilder = new StringBuilder();
            allInformationBuilder.AppendFormat("HardwareMode : " + vm.HardwareMode + Environment.NewLine);
            allInformationBuilder.Append("JIG :" + Environment.NewLine + vm.JIG + Environment.NewLine + Environment.NewLine);
            allInformationBuilder.AppendFormat("FirmwareVersion :" + Environment.NewLine + vm.FirmwareVersion + Environment.NewLine + Environment.NewLine);
            allInformationBuilder.AppendFormat("Client Schema Version: " + vm.ClientSchemaVersion + Environment.NewLine);
            allInformationBuilder.AppendFormat("Server Schema Version: " + vm.ServerSchemaVersion + Environment.NewLine);
            allInformationBuilder.AppendFormat("Board Version :" + Environment.NewLine + vm.BoardVersion + Environment.NewLine);
            Clipboard.SetText(allInformationBuilder.ToString());
        }

        /// <summary>
        /// Order matters: lock, then fetch at the locked revision, then unlock. A failed lock shows
        /// a message and returns before any fetch or unlock.
        /// </summary>
        public void ExportServerResult()
        {
            var revision = LockServerResult();
            if (revision == -1)
            {
                MessageBox.Show("サーバーロック失敗");
                return;
            }
            GetPackageResults(revision);
            UnlockServerResult();
        }

        /// <summary>
        /// Syncs results by running unit tests, locks the view result, asks the server to write the
        /// package results to Results.txt on drive "D", and unlocks in a finally block.
        /// </summary>
        public void ExportResult()
        {
            if (CommMarshalObject == null)
            {
                MessageBox.Show("デバッグ実装漏れ：通信が未設定");
                return;
            }

            // With an empty path list, only the "" key is filled, so Count is 1 on success and 0
            // when the unit test request failed.
            var results = RunUnitTestsNormal(new string[0]);
            if ( results.Count == 0)
            {
                return;
            }

            var rev = LockResult();
            // Local function declared before the rev check. It is only called after rev has been
            // confirmed not to be -1.
            bool GetPackageResults(string drive, string path, long revisionNumber)
            {
                // Builds the version name from the first "digit.digits" in ServerSchemaVersion.
                // For example, "2.5" gives "version_2_5", and a string with no match keeps
                // "version_1_4". A null ServerSchemaVersion makes Match throw; the finally below
                // still unlocks.
                var regex = new Regex(@"(\d)\.(\d+)");
                var match = regex.Match(vm.ServerSchemaVersion);
                string version = "version_1_4";
                if( match.Success)
                {
                    version = "version_" + match.Groups[1].Value + "_" + match.Groups[2].Value;
                }

                var parameter = new JObject()
                {
                    ["schemaType"] = "ScmOutputResultToFile",
                    ["filePath"] = new JObject()
                    {
                        ["drive"] = drive,
                        ["filePath"] = path
                    },
                    ["revision"] = new JObject()
                    {
                        ["revisionKind"] = "NUMBER",
                        ["number"] = rev
                    },
                    ["version"] = version
                };

                var result = Process(CommMethod.POST, "vision/0", "VisionApiService/output_package_results", parameter);
                return result.Header.ResponseStatus == 200;

            }

            // rev is -1 only when LockResult failed, so there is no lock to release here.
            if( rev == -1 )
            {
                return;
            }

            bool success;
            // The finally block releases the view-result lock even if building or sending the
            // output request throws. That exception then still leaves the method.
            try
            {
                success = GetPackageResults("D", "Results.txt", rev);
            }
            finally
            {
                UnlockResult(rev);
            }
            if (success)
            {
                MessageBox.Show("エディタのSDフォルダにResults.txtファイルを出力しました。(多分)");
            }
            else
            {
                MessageBox.Show("結果取得エラー");
            }
        }

        /// <summary>
        /// Posts a NORMAL unit test run for the given paths and returns revisions. The key "" holds
        /// the overall recent revision, and each package id holds the revision from targetRevisions
        /// at the same position. A non-200 reply shows a message and returns an empty dictionary.
        /// Parse errors are not caught and propagate to the caller.
        /// </summary>
        public Dictionary<string, long> RunUnitTestsNormal(IEnumerable<string> packageIdList)
        {
            var parameterTargetList = new JArray();
            foreach (var packageId in packageIdList)
            {
                var parameterTargetObj = new JObject() { ["path"] = packageId };
                parameterTargetList.Add(parameterTargetObj);
            }
            var parameter = new JObject()
            {
                ["schemaType"] = "VisionApiUnitTestsParam",
                ["mode"] = "NORMAL",
                ["targetPaths"] = parameterTargetList
            };

            var result = Process(CommMethod.POST, "vision/0", "VisionClientService/unit_tests", parameter);
            Dictionary<string, long> ret = new Dictionary<string, long>();

            if (result.Header.ResponseStatus != 200)
            {
                MessageBox.Show("UT(結果同期)に失敗しました。\nパッケージの状態またはSchemaの互換性が正常ではないかもしれません。");
                return ret;
            }

            var responseJsonObj = JObject.Parse(result.Body.JSON);
            // The "" key is kept for the overall revision, so a package id equal to "" would
            // overwrite it in the loop below.
            ret[""] = (long)responseJsonObj["recentRevision"]["revisionNumber"];
            var targetRevisions = (JArray)responseJsonObj["targetRevisions"];

            // Zip pairs items by position and stops at the shorter sequence. A repeated id keeps
            // the revision of its last occurrence.
            foreach (var ( id, obj)  in packageIdList.Zip(targetRevisions, ( id, obj) => (id, obj)))
            {
                ret[id] = (long)obj["revisionNumber"];
            }
            return ret;
        }

        private CommResponseObject Process(CommMethod method, string serviceName, string uri, JObject body)
        {
            var requestUri = "interDomain://" + serviceName + "/";
            requestUri += uri;
            CommRequestObject request = new CommRequestObject()
            {
                Header = new CommRequestHeaderObject()
                {
                    ClientType = ClientType.CommTester,
                    Method = method,
                    Uri = requestUri,
                    ContentType = ContentType.JSON,
                    Agent = ""
                },
                Body = new CommRequestBodyObject()
                {
                    JSON = body.ToString(),
                }
            };

            CommResponseObject response;
            // The response object comes back through the out parameter, and callers read
            // Header.ResponseStatus from it directly.
            CommMarshalObject.Process(request, out response);
            return response;
        }

        /// <summary>
        /// Returns the text of the "result" token for a 200 reply. It returns the fixed failure
        /// text for any other status or for a parse error. Exceptions from Process itself are
        /// outside the try and propagate.
        /// </summary>
        public string GetHardwareInformation(string command)
        {
            var parameter = new JObject()
            {
                ["schemaType"] = "VisionServerCommand",
                ["command"] = command
            };

            var result = Process(CommMethod.POST, "vision/0", "VisionApiService/command/server", parameter);
            try
            {
                if (result.Header.ResponseStatus == 200)
                {
                    var responseJsonObj = JObject.Parse(result.Body.JSON);
                    return responseJsonObj["result"].ToString();
                }
            }
            catch (Exception)
            {
                // nop;
            }
            return "取得失敗";
        }
        public string RunServerDgCommand(string command)
        {
            var uriParameter = new JObject()
            {
                ["schemaType"] = "TestRedirectURI",
                ["uri"] = "interNode://system/dg_command/execute",
                ["method"] = 1
            };

            var uriResult = Process(CommMethod.POST, "system", "dg_command/redirect_uri", uriParameter);
            if( uriResult.Header.ResponseStatus != 200)
            {
                return null;
            }

            var commandParameter = new JObject()
            {
                ["schemaType"] = "SingleString",
                ["string"] = command
            };
            var commandResult = Process(CommMethod.POST, "system", "dg_command/redirect", commandParameter);
            try
            {
                if (commandResult.Header.ResponseStatus == 200)
                {
                    var responseJsonObj = JObject.Parse(commandResult.Body.JSON);
                    return responseJsonObj["string"].ToString();
                }
            }
            catch (Exception)
            {
                // nop;
            }
            return null;
        }
        /// <summary>
        /// Posts the command straight to dg_command/execute, with no redirect step. It returns the
        /// reply's "string" field, or null on a non-200 status or a parse error.
        /// </summary>
        public string RunClientDgCommand(string command)
        {
            var parameter = new JObject()
            {
                ["schemaType"] = "SingleString",
                ["string"] = command
            };

            var result = Process(CommMethod.POST, "system", "dg_command/execute", parameter);
            
            try
            {
                if (result.Header.ResponseStatus == 200)
                {
                    var responseJsonObj = JObject.Parse(result.Body.JSON);
                    return responseJsonObj["string"].ToString();
                }
            }
            catch (Exception)
            {
                // nop;
            }
            return null;
        }

        enum ServerCharCode
        {
            Unknown,
            UTF8,
            SJIS
        };
        /// <summary>
        /// Starts as Unknown and is set by the first Decode call. After that it stays fixed for
        /// this instance, so every later tip is decoded the same way.
        /// </summary>
        private ServerCharCode Code = ServerCharCode.Unknown;
        /// <summary>
        /// On the first call, it decodes the bytes as UTF-8 and encodes the result back. Invalid
        /// UTF-8 sequences turn into replacement characters, which re-encode to different bytes. So
        /// an exact round trip picks UTF8; otherwise SJIS is chosen. ASCII-only bytes also
        /// round-trip, so if the first tip is plain ASCII, UTF8 is chosen for every later tip.
        /// </summary>
        String Decode(byte[] bytes)
        {
            switch (Code)
            {
                case ServerCharCode.UTF8: return Encoding.UTF8.GetString(bytes);
                case ServerCharCode.SJIS: return Encoding.GetEncoding("Shift_JIS").GetString(bytes);
                default:
                    {
                        var utf8 = Encoding.UTF8.GetString(bytes);
                        var bytes2 = Encoding.UTF8.GetBytes(utf8);
                        if(bytes.SequenceEqual(bytes2))
                        {
                            Code = ServerCharCode.UTF8;
                            return utf8;
                        }
                        else
                        {
                            Code = ServerCharCode.SJIS;
                            return Encoding.GetEncoding("Shift_JIS").GetString(bytes);
                        }
                    }
            }
        }
        /// <summary>
        /// Fetches dg_config/list and rebuilds ConfigList from its "configs" array. A non-200 reply
        /// leaves the list untouched. An exception partway through the loop is swallowed and leaves
        /// the list partly filled. Each tip arrives as Base64 and is decoded with Decode.
        /// </summary>
        public void UpdateConfigTable()
        {
            var conmSettings = new JObject();
            CommMarshalObject.GetConnectedServers();
            var res = Process(CommMethod.GET, "system", @"SystemApiService/dg_config/list", conmSettings);
            try
            {
                if (res.Header.ResponseStatus == 200)
                {
                    var responseJsonObj = JObject.Parse(res.Body.JSON);
                    JToken[] configs = responseJsonObj["configs"].ToArray();
                    // Cleared only after the reply parsed and "configs" was found, so earlier
                    // failures keep the old entries.
                    vm.ConfigList.Clear();
                    foreach( var config in configs)
                    {
                        var valStr = config["value"].ToString();
                        var type = ConfigType.String;
                        // This is a substring test, so any value containing "ON" or "OFF"
                        // anywhere, such as "CONFIGURED", is typed OnOff.
                        if( valStr.Contains("OFF")|| valStr.Contains("ON"))
                        {
                            type = ConfigType.OnOff;
                        }
                        var textBytes = Convert.FromBase64String(config["tips"].ToString());
                        var text = Decode(textBytes);
                        var item = new ConfigItem()
                        {
                            Name = config["key"].ToString(),
                            Value = valStr,
                            Tips = text,
                            Type = type,
                            InitValue = config["initValue"].ToString()
                        };
                        vm.ConfigList.Add(item);
                    }
                }
            }catch(Exception)
            {
            }
        }
        /// <summary>
        /// Overwrites the file in Shift_JIS with a [GLOBAL] section. Only entries whose Value
        /// differs from InitValue are written, each as a "; tips" line followed by "name=value". A
        /// list that is empty or entirely unchanged produces just the header and one blank line.
        /// </summary>
        public void ExportConfigIniFile(string filename)
        {
            using (TextWriter writer = new StreamWriter(filename, false, Encoding.GetEncoding("shift_jis")))
            {
                writer.WriteLine("[GLOBAL]");
                writer.WriteLine("");
                foreach ( var item in vm.ConfigList )
                {
                    if (item.Value != item.InitValue)
                    {
                        writer.WriteLine("; " + item.Tips);
                        writer.WriteLine(item.Name + "=" + item.Value);
                    }
                }
                writer.Close();
            }
        }
        /// <summary>
        /// Returns the first entry whose Name matches exactly, or null if there is none. The list
        /// must first have been filled by UpdateConfigTable.
        /// </summary>
        public ConfigItem GetConfigItem(string key)
        {
            return vm.ConfigList.FirstOrDefault( x => x.Name == key);
        }
        /// <summary>
        /// Same changed-only filter as ExportConfigIniFile, but under [CONFIG], with the tip placed
        /// after " // " on the same line as the entry.
        /// </summary>
        public void ExportConfigStartPgmFile(string filename)
        {
            using (TextWriter writer = new StreamWriter(filename, false, Encoding.GetEncoding("shift_jis")))
            {
                writer.WriteLine("[CONFIG]");
                writer.WriteLine("");
                foreach (var item in vm.ConfigList)
                {
                    if (item.Value != item.InitValue)
                    {
                        writer.WriteLine(item.Name + "=" + item.Value + " // " + item.Tips);
                    }
                }
                writer.Close();
            }
        }
        /// <summary>
        /// Sends the same PATCH body to dg_config and then to dg_config_ve. Neither response status
        /// is checked, so a failure on either endpoint goes unreported. ConfigList is not refreshed
        /// here.
        /// </summary>
        public void SetConfig(string key, string value)
        {
            {
                var parameter = new JObject()
                {
                    ["paramName"] = key,
                    ["paramValue"] = value
                };

                var result = Process(CommMethod.PATCH, "system", "SystemApiService/dg_config", parameter);
            }
            {
                var parameter = new JObject()
                {
                    ["paramName"] = key,
                    ["paramValue"] = value
                };

                var result = Process(CommMethod.PATCH, "system", "SystemApiService/dg_config_ve", parameter);
            }

        }
        /// <summary>
        /// value stays "" unless the reply is 200 and has paramValue. A missing field throws inside
        /// the try, so the method returns false. The return value is true only when value was
        /// actually read.
        /// </summary>
        public bool GetConfig(string key, out string value)
        {
            value = "";
            var parameter = new JObject()
            {
                ["paramName"] = key
            };
            var res = Process(CommMethod.GET, "system", @"SystemApiService/dg_config", parameter);
            if (res.Header.ResponseStatus == 200)
            {
                try
                {
                    var responseJsonObj = JObject.Parse(res.Body.JSON);
                    value = responseJsonObj["paramValue"].ToString();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns null both when no connection is set and when the dg command fails, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public string GetServerApiRequests()
        {
            if (CommMarshalObject == null)
            {
                MessageBox.Show("デバッグ実装漏れ：通信が未設定");
                return null;
            }
            return RunServerDgCommand("DG,System,ShowApiQueue,1");
        }
        /// <summary>
        /// Client-side counterpart of GetServerApiRequests. It sends the same queue command without
        /// the redirect step.
        /// </summary>
        public string GetClientApiRequests()
        {
            if (CommMarshalObject == null)
            {
                MessageBox.Show("デバッグ実装漏れ：通信が未設定");
                return null;
            }
            return RunClientDgCommand("DG,System,ShowApiQueue,1");
        }
    }
}
