namespace PiperAgent.Client;

/// <summary>
/// TlsDowngrade is kept apart from the other failures so callers can tell it apart.
/// </summary>
public enum SendStatus
{
    Ok,
    HardFail,
    Retryable,
    TlsDowngrade
}

public sealed record SendResult<T>(SendStatus Status, T? Value, string? Detail = null);
