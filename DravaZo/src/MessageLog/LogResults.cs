/*
 * Carries a set of log items with two counts and a per-activity variable recording flag,
 * serialised as one JSON object.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    [JsonObject]
    public class LogResults
    {
        public IEnumerable<LogItem> LogItems { get; set; }
        public int ServerCount { get; set; }
        public int Counter { get; set; }
        public bool RecordVariablesPerActivity { get; set; }
    }
}
