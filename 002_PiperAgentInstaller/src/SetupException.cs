namespace PiperAgent.Installer;

/// <summary>
/// Carries the exit code and a message meant to be shown to the user; both pass unchanged from the
/// constructor.
/// </summary>
public sealed class SetupException(int code, string userMessage, Exception? inner = null)
    : Exception(userMessage, inner)
{
    public int    Code        { get; } = code;
    public string UserMessage { get; } = userMessage;
}
