using System;
using System.Collections.Generic;
using System.Globalization;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Response value of communication command.
    /// </summary>
    public class VSCommandResponse
    {
        /// <summary>
        /// ErrorCode value that is returned if the server is unreachable.
        /// </summary>
        public const int ErrorCodeServerUnreachable = 99999;

        /// <summary>
        /// Split reply fields. Index 0 is the status token ("ER" on error), and command results
        /// start at index 1.
        /// </summary>
        private readonly string[] _fields;

        /// <summary>
        /// Initializes this value object.
        /// </summary>
        /// <param name="rawResponse">Source data</param>
        internal VSCommandResponse(string rawResponse)
        {
            RawResponse = rawResponse ?? string.Empty;

            // A null or empty reply is taken to mean the server gave no answer, and is reported as
            // ErrorCodeServerUnreachable.
            if (string.IsNullOrEmpty(RawResponse))
            {
                IsSuccess = false;
                ErrorCode = ErrorCodeServerUnreachable;
                _fields = new string[0];
                return;
            }

            _fields = ParseFields(RawResponse);

            // Only a first field exactly equal to "ER" marks failure. Any other reply is treated
            // as success.
            if (_fields.Length >= 1 && _fields[0] == "ER")
            {
                IsSuccess = false;
                // The numeric code is the third field, e.g. "ER,CMD,12" gives ErrorCode 12. A
                // missing or non-numeric code falls back to ErrorCodeServerUnreachable.
                ErrorCode = _fields.Length >= 3 && int.TryParse(_fields[2], out int code)
                    ? code
                    : ErrorCodeServerUnreachable;
            }
            else
            {
                IsSuccess = true;
                ErrorCode = 0;
            }
        }

        /// <summary>
        /// Source data
        /// </summary>
        public string RawResponse { get; }

        /// <summary>
        /// Operation result
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// Error code
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Gets the command execution result. If the command execution result does not exist in the response data,
        /// returns the default value of the type.
        /// </summary>
        /// <typeparam name="T">Type of command execution result</typeparam>
        /// <param name="index">0-based index of the command execution result</param>
        /// <returns>Command execution result</returns>
        public T GetResult<T>(int index)
        {
            if (!IsSuccess)
            {
                return default(T);
            }

            // Field 0 holds the status token, so result 0 is field 1; index is expected to be 0 or
            // more.
            int fieldIndex = index + 1;
            if (fieldIndex >= _fields.Length)
            {
                return default(T);
            }

            try
            {
                // Convert.ChangeType uses the invariant culture. Any conversion failure yields
                // default(T), which cannot be told apart from a real zero or null result.
                return (T)Convert.ChangeType(_fields[fieldIndex], typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Parses CSV-like response strings, handling quoted fields with embedded commas.
        /// </summary>
        private static string[] ParseFields(string raw)
        {
            // Quotes are not escaped: a quoted field runs to the next quote, and an unclosed quote
            // takes the rest of the string. For example, OK,"a,b",3 gives OK, a,b and 3.
            var fields = new List<string>();
            int pos = 0;
            while (pos < raw.Length)
            {
                if (raw[pos] == '"')
                {
                    int start = pos + 1;
                    int end = raw.IndexOf('"', start);
                    if (end < 0)
                    {
                        end = raw.Length;
                    }

                    fields.Add(raw.Substring(start, end - start));
                    // Steps past the closing quote; the following comma is consumed only when
                    // present.
                    pos = end + 1;
                    if (pos < raw.Length && raw[pos] == ',')
                    {
                        pos++;
                    }
                }
                else
                {
                    int comma = raw.IndexOf(',', pos);
                    if (comma < 0)
                    {
                        fields.Add(raw.Substring(pos));
                        break;
                    }

                    fields.Add(raw.Substring(pos, comma - pos));
                    // A trailing comma ends the loop without an empty last field, so "OK,1,"
                    // yields two fields.
                    pos = comma + 1;
                }
            }

            return fields.ToArray();
        }
    }
}
