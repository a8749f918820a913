namespace PiperAgent.Client;

/// <summary>
/// Esito di un invio al server.
/// </summary>
public enum SendStatus
{
    /// <summary>
    /// Ok stays 0 so that a default SendStatus means success.
    /// </summary>
    Ok = 0,
    Unauthorized,    // 401
    Revoked,         // 403 — credenziale revocata
    Conflict,        // 409
    Rejected,        // 422
    RateLimited,     // 429
    ServerError,     // 5xx
    NetworkError     // rete non disponibile
}
