/*
 * Classifies communication history entries and names the CSV columns, in column order, for
 * exporting them.
 */
using System;

namespace VisionApiDotNet.History
{
    public enum CommHistoryKind
    {
        Command,
        CommandStart,
        CommandEnd,
        Event,
        Message,
        ControlStart,
        ControlEnd,
        Control,
    }

    public enum CSVHeader
    {
        Kind,
        API,
        DateTime,
        Duration_ms,
        Result,
        RequestID,
        RequestHeader,
        RequestBody,
        ResponseHeader,
        ResponseBody,
        Message,
    }
}
