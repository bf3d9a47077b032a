// Example: an application that talks to the UDC service (UdcHost) through 002's
// NotificationConnectionManager. It sends Get-UdcStatus and a command for the loaded
// SystemNotificationPlugin, prints each Result and every notification the service pushes, then
// sends each input line "[PLUGIN:]COMMAND [DATA]" until the end of input, closes, and shows that a
// send after Dispose fails. "-v" turns on the manager's console log.
using System;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;

namespace ClientBrokerExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (Array.IndexOf(args, "-v") >= 0) ClientBrokerSettings.enableConsoleOutput = 1;
            Elevation? elevation = null;
            var manager = new NotificationConnectionManager(OnNotification, ref elevation, "ClientBrokerExample", "ClientBrokerExample", "1.0.0.0");
            Send(manager, "Get-UdcStatus");
            Send(manager, "SystemNotificationPlugin:Receive-DeviceConfig {}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) Send(manager, line.Trim());
            }
            manager.Close();
            manager.Dispose();
            Console.WriteLine("closed");
            Send(manager, "Get-UdcStatus");
            return 0;
        }

        /// <summary>The application callback: prints the pushed notification and answers success.</summary>
        private static Result OnNotification(Notification notification)
        {
            Console.WriteLine($"notification: {notification.command} {notification.data}");
            var result = new Result { isSuccess = true };
            result.cppCliMessage.response.data = JsonConvert.SerializeObject(new { received = notification.command });
            return result;
        }

        private static void Send(NotificationConnectionManager manager, string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            var command = parts[0].Split(new[] { ':' }, 2);
            var notification = new Notification
            {
                target = command.Length > 1 ? command[0] : null,
                command = command[command.Length - 1],
                data = parts.Length > 1 ? parts[1] : ""
            };
            Console.WriteLine($"> {line}");
            Result result = manager.SendCommandAsync(notification).Result;
            Console.WriteLine($"result: {JsonConvert.SerializeObject(result)}");
        }
    }
}
