/*
 * Plain holder of a file name, defaulting to appList.json, and a hash string.
 */
namespace CoreTelemetryPlugin
{
    class AppListMetadata
    {
        public string name = "appList.json";
        public string hash;
    }
}
