namespace Evritra.Udc.ClientBroker.Dotnet
{
    /// <summary>
    /// The reply to a command, as the UDC service sends it: the payload sits as a JSON string in
    /// cppCliMessage.response.data. A new Result has every nested object created.
    /// </summary>
    public class Result
    {
        public bool isSuccess { get; set; }
        public CppCliMessage cppCliMessage { get; set; } = new CppCliMessage();
    }

    public class CppCliMessage
    {
        public Response response { get; set; } = new Response();
        public ErrorCode errorCode { get; set; } = new ErrorCode();
    }

    public class Response
    {
        public string data { get; set; }
    }

    public class ErrorCode
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
        public string errorSource { get; set; }
    }
}
