/*
 * Parses a JSON reply into its message and status string fields with Newtonsoft.Json, ignoring any
 * other keys.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace SettingUnitConfig
{
    public class clsChoyStickJsonResponse
    {


        public class JsonRespons
        {
            public string message;
            public string status;
        }

        public static JsonRespons getResponse(string jsonString)
        {
            return JsonConvert.DeserializeObject<JsonRespons>(jsonString);
        }
    }
}
