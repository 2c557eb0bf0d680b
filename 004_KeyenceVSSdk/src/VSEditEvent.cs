using System;

using Newtonsoft.Json;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Setting location of the edit event.
    /// </summary>
    public class VSEditSetting
    {
        /// <summary>
        /// Target drive, or null if not applicable.
        /// </summary>
        public VSDrive? Drive { get; }

        /// <summary>
        /// File name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Makes Newtonsoft.Json use this internal constructor, binding JSON properties to the
        /// parameters by name without regard to case.
        /// </summary>
        [JsonConstructor]
        internal VSEditSetting(string drive, string name)
        {
            // The raw drive code is converted here and not kept. A null or unknown code gives a
            // null Drive.
            Drive = ParseDrive(drive);
            Name = name;
        }

        private static VSDrive? ParseDrive(string drive)
        {
            // Codes must match exactly and are case-sensitive, so "em" is not recognized.
            return drive switch
            {
                "EM" => VSDrive.InternalStorage,
                "SD" => VSDrive.SDCard,
                "DS" => VSDrive.DataStorage,
                _ => null,
            };
        }
    }

    /// <summary>
    /// Editing operation that was executed.
    /// </summary>
    public class VSEditOperation
    {
        /// <summary>
        /// Operation type.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Operation target path.
        /// </summary>
        public string Target { get; }

        /// <summary>
        /// Operation detail (serialized JSON object).
        /// </summary>
        public string Detail { get; }

        internal VSEditOperation(string type, string target, string detail)
        {
            Type = type;
            Target = target;
            Detail = detail;
        }
    }

    /// <summary>
    /// Editing event that occurred on a device. Contains information about which
    /// client performed what operation on what setting.
    /// </summary>
    public class VSEditEvent
    {
        /// <summary>
        /// Time when this edit event occurred.
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Host name that initiated the edit.
        /// </summary>
        public string Host { get; }

        /// <summary>
        /// User name that initiated the edit.
        /// </summary>
        public string User { get; }

        /// <summary>
        /// Setting location where the edit occurred.
        /// </summary>
        public VSEditSetting Setting { get; }

        /// <summary>
        /// Editing operation that was executed.
        /// </summary>
        public VSEditOperation Operation { get; }

        /// <summary>
        /// No null checks: host, user and setting are kept exactly as they came from the
        /// notification.
        /// </summary>
        internal VSEditEvent(DateTime time, string host, string user, VSEditSetting setting, VSEditOperation operation)
        {
            Time = time;
            Host = host;
            User = user;
            Setting = setting;
            Operation = operation;
        }
    }
}
