/*
 * Sets up a host plugin that, on start, makes sure its registry key exists under HKLM, records a
 * one-time first-run timestamp there, and then asks the host for the device's status and
 * configuration. Host notifications are only logged and answered with an empty string.
 * PluginInstalledDate reads the stored timestamp back and falls back to the current time when it
 * cannot.
 */
using System;
using Microsoft.Win32;
using Evritra.PluginUtilities;

namespace Evritra.SystemNotificationPlugin
{
    public class SystemNotificationPlugin : IPluginV1
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly string RegistryPath = @"SOFTWARE\Evritra\UDC\Plugins\SystemNotificationPlugin";
        private readonly string ARM64RegistryPath = @"SOFTWARE\WOW6432Node\Evritra\UDC\Plugins\SystemNotificationPlugin";
        private readonly string receiveConfigUpdate = "Receive-DeviceConfig";
        private readonly string networkUDCStatusUpdate = "networkUDCStatusUpdate";

        public SystemNotificationPlugin(object pluginHost)
        {
            _pluginHost = new PluginHostInvokerV1(pluginHost);
        }

        public void Init()
        {
            // The registry key and timestamp are set up before the host requests are sent. The
            // true/false result is not checked here.
            SetFirstRunTime();
            _pluginHost.Send("Get-UdcStatus", ""); // Get the UDC status of the device
            _pluginHost.Send("Get-DeviceConfig", ""); // Get the configurations of the device 
        }

        public string OnNotification(string command, string data)
        {
            _pluginHost.LogMessage(LogSeverity.Info, "Notification received : " + command + " " + data);
            return "";
        }

        public void Stop()
        {
            _pluginHost.LogMessage(LogSeverity.Error, "Stop message received by SystemNotificationPlugin");
        }

        private bool SetFirstRunTime()
        {
            // For example, the path splits into five segments: "SOFTWARE", "Evritra", "UDC",
            // "Plugins" and "SystemNotificationPlugin". The loop opens the path built so far,
            // ensures the next segment exists beneath it, then appends that segment.
            string[] folders = RegistryPath.Split('\\');
            string currentPath = folders[0];
            RegistryKey subKey = null;
            for (int i = 1; i < folders.Length; i++)
            {
                try
                {
                    // Write access is requested so CreateSubKey can add a missing child. A
                    // permission failure throws here, is caught below, and ends the method with
                    // false.
                    using (subKey = Registry.LocalMachine.OpenSubKey(currentPath, true))
                    {
                        if (subKey != null)
                        {
                            RegistryKey folder = subKey.OpenSubKey(folders[i], true);
                            if (folder == null)
                            {
                                _pluginHost.LogMessage(LogSeverity.Error, "creating folder:" + folders[i]);
                                folder = subKey.CreateSubKey(folders[i]);
                            }
                            folder?.Close();
                            subKey.Close();
                            currentPath = currentPath + @"\" + folders[i];
                        }
                    }
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage(LogSeverity.Info, "Exception occurred: " + ex.Message);
                    return false;
                }
            }

            // When every parent opened, currentPath now equals RegistryPath.
            subKey = Registry.LocalMachine.OpenSubKey(currentPath, true);
            // The value is written only when absent, so later starts keep the original date. True
            // is returned only when this call wrote it.
            if (subKey != null && subKey.GetValue("FirstRunDate") == null)
            {
                // The date is stored as current-culture text, which DateTime.TryParse reads back
                // in the same culture.
                subKey.SetValue("FirstRunDate", DateTime.Now.ToString(), RegistryValueKind.String);
                subKey.Close();
                _pluginHost.LogMessage(LogSeverity.Error, "Added first run date time for the plugin");
                return true;
            }
            subKey?.Close();
            return false;
        }

        private DateTime PluginInstalledDate()
        {
            RegistryKey regKey = null;
            string freshstartTime = null;
            // If the key or value is missing, the current time is returned. If the value exists
            // but fails to parse, TryParse resets dt to DateTime.MinValue, and that is returned
            // instead.
            DateTime dt = DateTime.Now;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(RegistryPath, true);
                if (regKey != null)
                {
                    // Get Plugin Installed date time
                    freshstartTime = (string)regKey.GetValue(@"FirstRunDate", null);
                    if (freshstartTime != null && DateTime.TryParse(freshstartTime, out dt))
                    {
                        _pluginHost.LogMessage(LogSeverity.Error, "Plugin installed date : " + dt.ToString());
                        return dt;
                    }
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, "Exception occurred: " + ex.Message);
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
            _pluginHost.LogMessage(LogSeverity.Info, "Could not fetch first run time of plugin: " + dt.ToString());
            return dt;
        }

        private static readonly string SystemPluginGuid = "7465B7C2-BECF-4079-B110-05862C08067B";
    }
}
