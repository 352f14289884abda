/*
 * A simple data holder for version, build and install date/time strings, with JSON round-tripping
 * through ServiceStack's serializer.
 */
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;

namespace RalmeNex.Administration.NcrAtm
{
    public class SoftwareVersion
    {
        public string Version { get; set; }
        public string Build { get; set; }
        public string InstallDate { get; set; }
        public string InstallTime { get; set; }
        /// <summary>
        /// Uses ServiceStack.Text, so the field names in the JSON come from the property names.
        /// </summary>
        public string ToJson()
        {
            return JsonSerializer.SerializeToString<SoftwareVersion>(this);
        }
        public static SoftwareVersion FromJson(string data)
        {
            return JsonSerializer.DeserializeFromString<SoftwareVersion>(data);
        }
    }
}
