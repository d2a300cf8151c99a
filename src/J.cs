using System.Collections.Generic;
using System.Web.Script.Serialization;

// JSON messages of the relay protocol.
namespace ScreenLinkDesk
{
    static class J
    {
        // M("t", "ack", "seq", 5) -> {"t":"ack","seq":5}: names and values alternate.
        public static Dictionary<string, object> M(params object[] pairs)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                m[(string)pairs[i]] = pairs[i + 1];
            return m;
        }

        public static string ToJson(Dictionary<string, object> m)
        {
            // A serializer per call, as Relay.Send runs on several threads.
            return new JavaScriptSerializer().Serialize(m);
        }

        // A JSON object as a dictionary; numbers come back as int or decimal, nested objects as
        // dictionaries.
        public static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }
    }
}
