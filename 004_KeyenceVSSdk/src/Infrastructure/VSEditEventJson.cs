/*
 * Holds one edit event's time, host, user and setting, with its operations left as raw JSON
 * objects.
 */
using System;
using System.Collections.Generic;
using Keyence.VSSdk.Comm;
using Newtonsoft.Json.Linq;

namespace Keyence.VSSdk.Infrastructure
{
    internal class VSEditEventJson
    {
        public DateTime Time { get; set; }

        public string Host { get; set; }

        public string User { get; set; }

        public VSEditSetting Setting { get; set; }

        public List<JObject> Operations { get; set; }
    }
}
