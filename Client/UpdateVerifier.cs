using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PiperAgent.Contract;

namespace PiperAgent.Client;

/// <summary>
/// <para>Verifica l'AUTORE dell'aggiornamento: la chiave asimmetrica protegge l'origine. La firma e'
/// ECDSA P-256 su SHA-256 in DER (RFC 3279) e copre il testo del manifest.</para>
/// <para>Dopo la firma, ogni campo del manifest passa una validazione strutturale.</para>
/// </summary>
public static class UpdateVerifier
{
    // Chiave pubblica ECDSA P-256, SubjectPublicKeyInfo in base64.
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEE4devQP8jtzAOQquoTJhHtCFJJ6eLl03h3eJsdtPiKVYoAn4dUByJQsRDPJ2aFfL+kftvcVUnhxvQ0tNIng+Lw==";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private static readonly Regex Hex64 = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    public sealed record Result(UpdateManifest? Manifest, string? Error);

    /// <summary>
    /// Convalida la firma del manifest e ne restituisce il contenuto, dopo la validazione strutturale di
    /// ogni campo, Url incluso. Nessuna eccezione all'esterno: un manifest malformato rende
    /// <see cref="Result.Error"/>.
    /// </summary>
    public static Result Verify(string? manifestText, string? signatureBase64, string publicKeyBase64 = PublicKeyBase64)
    {
        try
        {
            // The manifest size and signature length are capped before any decoding or crypto,
            // which limits the work done on oversized input.
            if (string.IsNullOrWhiteSpace(manifestText) || manifestText.Length > 4096)
                return new Result(null, "manifest assente o troppo lungo");
            if (string.IsNullOrWhiteSpace(signatureBase64) || signatureBase64.Length > 400)
                return new Result(null, "firma assente");

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The signature covers these exact UTF-8 bytes; the JSON is parsed only afterwards, so
            // a reformatted manifest fails verification.
            var data = Encoding.UTF8.GetBytes(manifestText);
            var sig = Convert.FromBase64String(signatureBase64);

            // Firma in DER (RFC 3279).
            if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return new Result(null, "firma non valida");

            var m = JsonSerializer.Deserialize<UpdateManifest>(manifestText, Json);
            if (m is null) return new Result(null, "manifest illeggibile");
            // A two-part version such as "0.6" is accepted: Norm treats it like "0.6.0".
            if (!Version.TryParse(m.Version, out _)) return new Result(null, "versione non valida");
            if (!Hex64.IsMatch(m.Sha256 ?? "")) return new Result(null, "impronta non valida");
            // The size must be between 1,000,000 and 400,000,000 bytes, inclusive.
            if (m.Size is < 1_000_000 or > 400_000_000) return new Result(null, "dimensione non plausibile");
            // Url e' una PATH (non un URI completo). Ammette solo il prefisso "/download/" e scarta
            // traversal (..), URI completi (://), backslash e percorsi oltre 200 caratteri.
            if (m.Url is null
                || !m.Url.StartsWith("/download/", StringComparison.Ordinal)
                || m.Url.Contains("..")
                || m.Url.Contains("://")
                || m.Url.Contains('\\')
                || m.Url.Length > 200)
                return new Result(null, "indirizzo non ammesso");
            if (m.Channel is not ("prova" or "stabile")) return new Result(null, "canale non valido");

            return new Result(m, null);
        }
        catch (Exception ex)
        {
            // Only the exception type name is returned, for example FormatException for bad
            // base64, so the message text never leaves this method.
            return new Result(null, ex.GetType().Name);
        }
    }

    /// <summary>La versione dice 0.6 e il binario 0.6.0: per il confronto vale la stessa cosa, il Build
    /// mancante e' zero.</summary>
    public static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
