/*
 * A name and value pair, both strings, serialised as JSON.
 */
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageLog
{
    [JsonObject]
    [Serializable]
    public class Variable
    {
        public string Name { get; set; }
        public string Value { get; set; }

    }
}
