namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api;

/// <summary>
/// A non-success reply from an LMS webapi. Carries the server's own <c>meta.message</c>, plus the
/// correlation id and raw exception message, so the operator sees the <i>reason</i> in the desktop dialog.
/// </summary>
public sealed class LmsApiException : Exception
{
    private const string Fallback = "The request could not be completed. Please try again, or contact IT if it keeps happening.";

    public string CorrelationId { get; }
    public int Code { get; }
    public string ServerMessage { get; }
    public string ExceptionMessage { get; }

    /// <summary>
    /// Base Message falls back to fixed operator text when the server message is blank;
    /// ServerMessage keeps the raw value.
    /// </summary>
    public LmsApiException(string correlationId, int code, string serverMessage, string exceptionMessage)
        : base(string.IsNullOrWhiteSpace(serverMessage) ? Fallback : serverMessage.Trim())
    {
        CorrelationId = correlationId;
        Code = code;
        ServerMessage = serverMessage;
        ExceptionMessage = exceptionMessage;
    }
}
