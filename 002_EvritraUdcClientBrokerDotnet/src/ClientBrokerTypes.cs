namespace Evritra.Udc.ClientBroker.Dotnet
{
    /// <summary>A command sent to the UDC service, or a notification it pushes.</summary>
    public class Notification
    {
        public string command { get; set; }
        public string data { get; set; }
        /// <summary>The plug-in the command is meant for; null for the service itself.</summary>
        public string target { get; set; }
    }

    /// <summary>How a client connects and who it is.</summary>
    public class ConnectionDetails
    {
        public ConnectionMethod method { get; set; }
        public ExtensionType type { get; set; }
        public Elevation elevation { get; set; }
        public string name { get; set; }
        public string extensionId { get; set; }
        public string extensionName { get; set; }
        public string extensionVersion { get; set; }
    }

    /// <summary>The outcome of one command on a connection; Data holds the service's Result.</summary>
    public class ConnectionResult
    {
        public bool IsSuccess { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public Result Data { get; set; }

        public ConnectionResult(bool isSuccess, int errorCode, string errorMessage)
        {
            IsSuccess = isSuccess;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public ConnectionResult(Result result)
        {
            IsSuccess = result.isSuccess;
            ErrorCode = result.cppCliMessage.errorCode.errorCode;
            ErrorMessage = result.cppCliMessage.errorCode.errorMessage;
            Data = result;
        }
    }

    public enum Elevation
    {
        User,
        Elevated
    }

    public enum ConnectionMethod
    {
        AFUnix
    }

    public enum ExtensionType
    {
        App
    }

    /// <summary>The client-broker library's error codes (same values as the native ones).</summary>
    public enum SdkError
    {
        Success = NotificationBase.Success,
        GeneralError = NotificationBase.GeneralError,
        Uninitialized = NotificationBase.Uninitialized
    }

    public static class ClientBrokerSettings
    {
        /// <summary>Nonzero: the connection manager also writes its log to the console.</summary>
        public static int enableConsoleOutput;
    }
}
