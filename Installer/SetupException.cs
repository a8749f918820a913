namespace PiperAgent.Installer;

/// <summary>
/// Carries the exit code and a message meant to be shown to the user; both pass unchanged from the
/// constructor. Message is the detail, written only to the log.
/// </summary>
public sealed class SetupException(int code, string userMessage, string detail)
    : Exception(detail)
{
    public int    Code        { get; } = code;
    public string UserMessage { get; } = userMessage;
}
