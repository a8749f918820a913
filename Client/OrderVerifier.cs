/*
 * Checks a signed order before anything acts on it. The signature is verified over the exact
 * manifest text, then the parsed manifest is tested for kind, target device, validity window and,
 * for printer installs, each parameter. Signed says whether the signature check passed. Once it
 * has, the manifest is returned even when a later check fails, with the reason in Error. Error is
 * null only when every check passes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PiperAgent.Contract;

// Un ordine viaggia come JSON + firma ECDSA: l'agente lo verifica QUI, con la
// chiave PUBBLICA incorporata, cosi' la chiave privata di firma non esce mai
// dall'emettitore.
//
// Difese:
//   - firma ECDSA P-256 / SHA-256
//   - scadenza (un ordine vecchio non deve ritornare)
//   - elenco di dispositivi destinatari
//   - parametri validati nel client, non fidati

namespace PiperAgent.Client;

public static class OrderVerifier
{
    public const string Kind = "ordine-piperagent";
    public const string InstallPrinter = "installa-stampante";

    // Chiave pubblica di firma degli ordini (P-256, SubjectPublicKeyInfo).
    public const string OrderPublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEE4devQP8jtzAOQquoTJhHtCFJJ6e" +
        "Ll03h3eJsdtPiKVYoAn4dUByJQsRDPJ2aFfL+kftvcVUnhxvQ0tNIng+Lw==";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    // Nomi e driver: niente a capo, niente virgole, al massimo 80 caratteri.
    private static readonly Regex SafeName = new("^[A-Za-z0-9 ()._-]{1,80}$", RegexOptions.Compiled);

    public sealed record Result(OrderManifest? Order, bool Signed, string? Error);

    public static Result Verify(OrderInfo info, Guid deviceId, DateTime nowUtc,
                                string publicKeyBase64 = OrderPublicKeyBase64)
    {
        OrderManifest? m;
        DateTime expires, issued;
        // Any exception in this block, such as invalid Base64 or malformed JSON, becomes a result
        // carrying only the exception type name.
        try
        {
            // Length limits are checked before any decoding: 16 * 1024 = 16384 characters for the
            // manifest and 400 for the Base64 signature.
            if (string.IsNullOrWhiteSpace(info.Manifest) || info.Manifest.Length > 16 * 1024)
                return new(null, false, "ordine assente o troppo lungo");
            if (string.IsNullOrWhiteSpace(info.Signature) || info.Signature.Length > 400)
                return new(null, false, "firma assente");

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var bytes = Encoding.UTF8.GetBytes(info.Manifest);
            var sig = Convert.FromBase64String(info.Signature);
            // The signature covers the UTF-8 bytes of the manifest string as received and must be
            // DER encoded; nothing is deserialized until it passes.
            if (!ecdsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return new(null, false, "firma non valida");

            m = JsonSerializer.Deserialize<OrderManifest>(info.Manifest, Json);
        }
        catch (Exception e) { return new(null, false, e.GetType().Name); }

        if (m is null || m.Kind != Kind || m.Id == Guid.Empty)
            return new(null, false, "non e' un ordine");

        if (!m.Devices.Contains(deviceId))
            return new(m, true, "questo PC non e' nell'elenco dell'ordine");

        // Date strings without a zone are taken as UTC and all dates are converted to UTC; a
        // missing or unparsable date fails here.
        if (!DateTime.TryParse(m.ExpiresUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out expires)
            || !DateTime.TryParse(m.IssuedUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out issued))
            return new(m, true, "date non valide");
        if (expires <= nowUtc) return new(m, true, "ordine scaduto");
        // Issue to expiry is capped at 31 days, so an order issued now and expiring in 40 days is
        // refused though not yet expired. An issue time up to one day after nowUtc is still
        // accepted.
        if (expires - issued > TimeSpan.FromDays(31)) return new(m, true, "scadenza troppo lunga");
        if (issued > nowUtc + TimeSpan.FromDays(1)) return new(m, true, "ordine emesso nel futuro (orologio?)");

        if (m.Action == InstallPrinter)
        {
            var p = m.Printer;
            if (p is null) return new(m, true, "parametri della stampante mancanti");
            if (!PrivateIpv4(p.Ip) || !PrivateIpv4(p.ReferenceIp))
                return new(m, true, "indirizzo non ammesso");
            if (p.Ip == p.ReferenceIp) return new(m, true, "stampante e riferimento coincidono");
            // SafeName allows 1 to 80 letters, digits, spaces, parentheses, dots, underscores and
            // hyphens; a null name or driver is matched as an empty string and so fails.
            if (!SafeName.IsMatch(p.Name ?? "") || !SafeName.IsMatch(p.Driver ?? ""))
                return new(m, true, "nome o driver con caratteri non ammessi");
            // Only these three duplex strings pass; any other value, null included, is rejected.
            if (p.Duplex is not ("no" or "lato-lungo" or "lato-corto"))
                return new(m, true, "fronte-retro non valido");
            return new(m, true, null);
        }

        // The action is echoed only after Short removes control characters and cuts it to 40
        // characters.
        return new(m, true, "azione sconosciuta: " + Short(m.Action));
    }

    // Solo reti private IPv4 (10/8, 172.16/12, 192.168/16): loopback,
    // broadcast e indirizzi pubblici restano fuori.
    public static bool PrivateIpv4(string? s)
    {
        // 15 is the length of the longest dotted quad, 255.255.255.255.
        if (s is null || s.Length > 15) return false;
        if (!System.Net.IPAddress.TryParse(s, out var ip)
            || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || ip.ToString() != s) return false;        // rifiuta 010.0.0.1 e d'intorno
        byte[] b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168);
    }

    private static string Short(string? s)
        => s is null ? "" : new(s.Where(c => !char.IsControl(c)).Take(40).ToArray());
}
