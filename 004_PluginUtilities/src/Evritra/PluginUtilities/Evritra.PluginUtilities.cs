/*
 * Declares the version-one plugin contract of init, notification and stop calls, plus an ordered
 * logging severity scale.
 */
namespace Evritra.PluginUtilities
{
    public interface IPluginV1
    {
        void Init();
        string OnNotification(string command, string data);
        void Stop();
    }

    public enum LogSeverity
    {
        Off,
        Error,
        Warning,
        Info,
        Debug
    }
}
