using System.Collections.Generic;

namespace NativeClientBackend
{
    /// <summary>
    /// One message to or from the browser; Body holds the header's own fields. Read back with
    /// ToObject, arrays and objects come as JArray and JObject, numbers as long.
    /// </summary>
    internal class Message
    {
        public string Header { get; set; }
        public Dictionary<string, object> Body { get; set; } = new Dictionary<string, object>();
    }
}
