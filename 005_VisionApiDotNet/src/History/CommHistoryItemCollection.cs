/*
 * Keeps a history of communication entries and saves or loads it. HistoryResponseObject pairs a
 * response with an optional byte buffer, which LoadHistoryBinary can copy from a named
 * memory-mapped region. Each CommHistoryItem constructor maps one kind of notification onto a
 * common set of fields: kind, request, response, call time, duration, result, message and serial
 * number. Most of these constructors chain into one of two constructors that set every field.
 * CommHistoryItemCollection is an observable collection. It imports items from a JSON object
 * holding an Items array. It exports them either as indented JSON in that same shape or as CSV,
 * with Export choosing the format and fixing the file extension. RunDateTime is marked JsonIgnore,
 * so it is not kept through a save and load.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Collections.ObjectModel;
using System.Linq;

using Newtonsoft.Json;

using VisionApiDotNet.Common;

using static VisionApiDotNet.Common.FileDialog;

namespace VisionApiDotNet.History
{
    #region 通信履歴用オブジェクトクラス
    /// <summary>
    /// 通信履歴用オブジェクトクラス
    /// </summary>
    public class HistoryResponseObject
    {
        #region プロパティ（JSONに出力するもの）
        /// <summary>
        /// レスポンスオブジェクト
        /// </summary>
        [JsonProperty]
        public CommResponseObject CommResponse { get; set; } = null;

        /// <summary>
        /// 結果参照バイナリ
        /// </summary>
        [JsonProperty]
        public byte[] HistoryBinary { get; set; } = null;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryResponseObject" /> class.
        /// </summary>
        public HistoryResponseObject()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryResponseObject" /> class.
        /// </summary>
        /// <param name="commResponse">The communication response.</param>
        public HistoryResponseObject(CommResponseObject commResponse)
        {
            // No buffer is supplied here, so HistoryBinary stays null and LoadHistoryBinary can
            // fill it later from shared memory.
            this.CommResponse = commResponse;
            this.HistoryBinary = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryResponseObject" /> class.
        /// </summary>
        /// <param name="commResponse">The communication response.</param>
        /// <param name="binary">The binary.</param>
        public HistoryResponseObject(CommResponseObject commResponse, byte[] binary)
        {
            this.CommResponse = commResponse;
            this.HistoryBinary = binary;
        }

        /// <summary>
        /// Loads the history binary.
        /// </summary>
        public void LoadHistoryBinary()
        {
            // Loads only when a non-zero size is reported and no buffer exists yet, so repeated
            // calls do not reopen the mapping. CommResponse and its Body must be non-null, or this
            // line throws NullReferenceException.
            if (this.CommResponse.Body.SharedMemorySize != 0 && this.HistoryBinary == null)
            {
                this.HistoryBinary = new byte[this.CommResponse.Body.SharedMemorySize];
                // OpenExisting needs a mapping with this name to exist already; if none exists it
                // throws instead of creating one.
                using (var mmFile = MemoryMappedFile.OpenExisting(this.CommResponse.Body.SharedMemoryFileName))
                using (var accessor = mmFile.CreateViewStream())
                {
                    // Reads SharedMemorySize bytes from the start of the mapped view into the
                    // buffer sized just above.
                    accessor.Read(this.HistoryBinary, 0, this.CommResponse.Body.SharedMemorySize);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// 通信履歴アイテムクラス
    /// </summary>
    public class CommHistoryItem
    {
        #region プロパティ（JSONに出力するもの）
        /// <summary>
        /// アイテム種別
        /// </summary>
        [JsonProperty]
        public CommHistoryKind Kind { get; private set; }

        /// <summary>
        /// リクエストオブジェクト
        /// </summary>
        [JsonProperty]
        public CommRequestObject Request { get; private set; }

        /// <summary>
        /// レスポンスオブジェクト
        /// </summary>
        [JsonProperty]
        public HistoryResponseObject Response { get; private set; }

        /// <summary>
        /// コマンド実行日時
        /// </summary>
        [JsonProperty]
        public DateTime CallDateTime { get; private set; }

        /// <summary>
        /// コマンド実行日時
        /// </summary>
        [JsonIgnore]
        public DateTime RunDateTime { get; set; }

        /// <summary>
        /// 処理時間（ミリ秒）
        /// </summary>
        [JsonProperty]
        public double DurationMilliseconds { get; private set; }

        /// <summary>
        /// 処理結果
        /// </summary>
        [JsonProperty]
        public int Result { get; private set; }

        /// <summary>
        /// メッセージ
        /// </summary>
        [JsonProperty]
        public string Message { get; private set; }

        /// <summary>
        /// コマンド実行シリアル番号（イベントの場合は-1固定）
        /// </summary>
        [JsonProperty]
        public long SerialNum { get; private set; }
        #endregion

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        [JsonConstructor]
        private CommHistoryItem() { }

        /// <summary>
        /// コンストラクタ（[Process]開始または終了時用）
        /// </summary>
        public CommHistoryItem(CommHistoryKind kind, CommRequestObject request, CommResponseObject response, byte[] historyBinary, DateTime callDateTime, double durationMilliseconds, int result, string message, long serialNum = -1)
            : this()
        {
            // Sets every field; the response is wrapped together with the supplied binary so both
            // are serialized as one Response object.
            this.Kind = kind;
            this.Request = request;
            this.Response = new HistoryResponseObject(response, historyBinary);
            this.CallDateTime = callDateTime;
            this.DurationMilliseconds = durationMilliseconds;
            this.Result = result;
            this.Message = message;
            this.SerialNum = serialNum;
        }

        /// <summary>
        /// コンストラクタ（[Process]開始または終了時用）
        /// </summary>
        public CommHistoryItem(CommHistoryKind kind, CommRequestObject request, CommResponseObject response, DateTime callDateTime, double durationMilliseconds, int result, string message, long serialNum = -1)
            : this()
        {
            this.Kind = kind;
            this.Request = request;
            // Same as the constructor above except the response is wrapped with a null binary.
            this.Response = new HistoryResponseObject(response);
            this.CallDateTime = callDateTime;
            this.DurationMilliseconds = durationMilliseconds;
            this.Result = result;
            this.Message = message;
            this.SerialNum = serialNum;
        }


        /// <summary>
        /// コンストラクタ（処理実行中用）
        /// </summary>
        public CommHistoryItem(CommHistoryKind kind, DateTime datetime, double DurationMS, CommHistoryItem input)
           : this()
        {
            // Only kind, call time and duration come from the arguments; everything else is taken
            // from input. Response is copied by reference, so the new item and input share one
            // HistoryResponseObject.
            this.Kind = kind;
            this.CallDateTime = datetime;
            this.DurationMilliseconds = DurationMS;
            this.Request = input.Request;
            this.Response = input.Response;
            this.Result = input.Result;
            this.Message = input.Message;
            this.SerialNum = input.SerialNum;
        }

        /// <summary>
        /// コンストラクタ（通信完了イベント通知時用）
        /// </summary>
        public CommHistoryItem(CommProcessEventArgs e)
            : this(e.SerialNum == -1 ? CommHistoryKind.Command : CommHistoryKind.CommandEnd,
                   e.Request, e.Response, e.CallDateTime, e.DurationMilliseconds, e.Result, string.Empty, e.SerialNum)
        {
        }

        /// <summary>
        /// コンストラクタ（通信完了イベント通知時用）
        /// </summary>
        public CommHistoryItem(CommProcessEventArgs e, byte[] historyBinary)
            : this(e.SerialNum == -1 ? CommHistoryKind.Command : CommHistoryKind.CommandEnd,
                   e.Request, e.Response, historyBinary, e.CallDateTime, e.DurationMilliseconds, e.Result, string.Empty, e.SerialNum)
        {
        }

        /// <summary>
        /// コンストラクタ（通信イベント通知時用）
        /// </summary>
        public CommHistoryItem(CommEventArgs e)
            : this(CommHistoryKind.Event,
                   new CommRequestObject() { Header = new CommRequestHeaderObject() { Uri = e.Cond.TargetURI } }, new CommResponseObject() { Body = new CommResponseBodyObject() { JSON = e.Data } },
                   DateTime.Now, 0.0, 0, string.Empty, e.SerialNum)
        {
            // The base call has already built an Event item stamped with DateTime.Now. A serial
            // number other than -1 instead marks the start of a command, so the kind, method and
            // call time are replaced from the event. Request.Header was created in the base call,
            // so it is non-null here.
            if (e.SerialNum != -1)
            {
                this.Kind = CommHistoryKind.CommandStart;
                this.Request.Header.Method = e.Cond.Method;
                this.CallDateTime = e.CallDateTime;
            }
        }

        /// <summary>
        /// コンストラクタ（メッセージ通知用）
        /// </summary>
        public CommHistoryItem(string message)
            : this(CommHistoryKind.Message, null, null, DateTime.Now, 0, 0, message, -1) { }

        /// <summary>
        /// コンストラクタ（別スレッド処理要求・終了通知用）
        /// </summary>
        public CommHistoryItem(CommControlArgs e)
            : this(e.isStart ? CommHistoryKind.ControlStart : CommHistoryKind.ControlEnd,
                   e.Request, e.Response, e.CallDateTime, 0, 0, string.Empty, e.RequestId)
        {
        }
    }

    /// <summary>
    /// 通信履歴コレクションクラス
    /// </summary>
    public class CommHistoryItemCollection : ObservableCollection<CommHistoryItem>
    {

        /// <summary>
        /// 逆デシリアライズ実施後に追加
        /// </summary>
        public void DeserializeAdd(string text)
        {
            // Returns without adding anything when the text deserializes to null. Otherwise the
            // object must carry an Items array: if Items is missing, it stays null and the foreach
            // throws NullReferenceException.
            var fileData = JsonConvert.DeserializeObject<CommHistoryFileData>(text);
            if (fileData == null)
            {
                return;
            }
            foreach (var value in fileData.Items)
            {
                // Items are appended after any existing entries, in file order, and each Add
                // raises its own CollectionChanged notification.
                this.Add(value);
            }
        }

        /// <summary>
        /// ファイルを読込む
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        public void Import(string filePath)
        {
            // Reads the whole file at once and appends its items; existing history is not cleared.
            this.DeserializeAdd(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Writes the history to a file as JSON or CSV, adjusting the file extension to match the
        /// chosen format.
        /// </summary>
        public void Export(string filePath, FileExtension selectedFileType = FileExtension.json)
        {
            // Only json and csv give an extension string; any other value leaves it empty, and the
            // history is then written as JSON.
            var extString = string.Empty;
            switch (selectedFileType)
            {
                case FileExtension.json:
                    {
                        extString = FileExtension.json.ToString();
                    }
                    break;
                case FileExtension.csv:
                    {
                        extString = FileExtension.csv.ToString();
                    }
                    break;
                default:
                    break;
            }
            // The extension is compared without its dot, and the comparison is case-sensitive, so
            // "LOG.JSON" does not match "json".
            var extension = Path.GetExtension(filePath).Trim('.');
            var newFilePath = filePath;
            // A .txt path is kept as is for JSON; any other mismatch is replaced. For example,
            // "log.txt" stays "log.txt" for JSON, becomes "log.csv" for CSV, and "log" becomes
            // "log.json".
            if (!(extension == "txt" && extString == FileExtension.json.ToString()) && !extension.Equals(extString))
            {
                newFilePath = Path.ChangeExtension(filePath, extString);
            }
            if (FileExtension.csv.ToString() == extString)
            {
                this.ExportCSV(newFilePath);
            }
            else
            {
                this.ExportJson(newFilePath);
            }

        }

        public void ExportJson(string filePath)
        {
            // Wrapping the items in CommHistoryFileData gives the same shape that DeserializeAdd
            // expects, so an exported JSON file can be imported again.
            var fileData = new CommHistoryFileData()
            {
                Items = this.ToArray()
            };

            var jsonText = JsonConvert.SerializeObject(fileData, Formatting.Indented);

            // WriteAllText overwrites any existing file.
            File.WriteAllText(filePath, jsonText);
        }

        public void ExportCSV(string filePath)
        {
            //出力用CSVに出力
            var fileData = new CommHistoryFileData();
            // Takes a snapshot array, so the rows reflect the collection as it is at this moment.
            fileData.Items = this.ToArray();

            // Opens the file in overwrite mode, with the UTF-8 encoding that GetEncoding returns.
            using (StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.GetEncoding("UTF-8")))
            {
                // Despite its name, this string builds up every data row. Each row ends in "\n",
                // and all rows are written at once after the loop.
                var csvHeader = "";
                // The header row is the CSVHeader names joined by commas, so the cells appended
                // below must stay in the same order as those names.
                writer.WriteLine(string.Join(",", Enum.GetNames(typeof(CSVHeader))));
                //一列出力
                foreach (var commHistoryItem in fileData.Items)
                {
                    csvHeader += FormatString(commHistoryItem.Kind) + ",";
                    // When Request is null, as it is for message items, both parts are null and
                    // the cell becomes a single space. A request with POST and api X gives "POST
                    // X".
                    csvHeader += FormatString(commHistoryItem.Request?.Header.Method + " " + commHistoryItem.Request?.Header.Api) + ",";
                    // The format specifier has no effect on a string argument. The cell is an
                    // apostrophe, CallDateTime.ToString() in the current culture, a dot and the
                    // three-digit millisecond, so 7 ms gives ".007".
                    csvHeader += string.Format("{0:" + "yyyy/MM/dd/ HH:mm:ss.000" + "}", "'" + commHistoryItem.CallDateTime.ToString() + "." + commHistoryItem.CallDateTime.Millisecond.ToString("000")) + ",";
                    // Numbers are formatted with ToString in the current culture.
                    csvHeader += FormatString(commHistoryItem?.DurationMilliseconds) + ",";
                    csvHeader += FormatString(commHistoryItem?.Result) + ",";
                    csvHeader += FormatString(commHistoryItem?.SerialNum) + ",";
                    // Header and body objects are written through their ToString, then quoted if
                    // they contain commas or newlines.
                    csvHeader += FormatString(commHistoryItem.Request?.Header) + ",";
                    csvHeader += FormatString(commHistoryItem.Request?.Body) + ",";
                    csvHeader += FormatString(commHistoryItem.Response?.CommResponse?.Header) + ",";
                    // Falls back to the response object itself when there is no response body.
                    csvHeader += FormatString(SwitchResponseBody(commHistoryItem)) + ",";
                    csvHeader += FormatString(commHistoryItem.Message) + "\n";
                }
                // WriteLine adds a line break after the last row's own "\n", so the file ends with
                // an empty line.
                writer.WriteLine(csvHeader);
            }
        }


        /// <summary>
        /// Turns a value into one CSV cell: null gives an empty cell, and ToString gives the text
        /// otherwise.
        /// </summary>
        public string FormatString(object outputText)
        {
            if (outputText == null)
            {
                return "";
            }

            var returnText = outputText.ToString();
            // Double quotes are removed rather than doubled, so the cell can be wrapped in quotes
            // without escaping.
            if (returnText.Contains("\""))
            {
                returnText = returnText.Replace("\"", "");
            }

            // Quotes the cell if it contains a comma, a newline or the two characters "/n". For
            // example, a,"b" becomes "a,b" with surrounding quotes.
            if (returnText.Contains(",") || returnText.Contains("/n") || returnText.Contains("\n"))
            {
                returnText = "\"" + returnText + "\"";
            }
            return returnText;
        }

        public string SwitchResponseBody(CommHistoryItem commHistoryItem)
        {
            // With no response body, this returns Response.ToString(). HistoryResponseObject does
            // not override ToString, so that is its type name, or null when Response is null.
            if (commHistoryItem.Response?.CommResponse?.Body == null)
            {
                return commHistoryItem.Response?.ToString();
            }
            return commHistoryItem.Response?.CommResponse?.Body?.JSON;
        }
    }
}
