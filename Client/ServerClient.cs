/*
 * Sends an agent's JSON requests to a server over one long-lived HttpClient and turns each HTTP
 * reply into a SendResult status instead of throwing. The four public post methods differ only in
 * path, whether AgentState supplies a bearer secret and whether the body is gzipped; all go
 * through PostAsync with the shared serializer options. Enrollment passes no state, so it sends no
 * Authorization header. DownloadAsync builds its own short-lived client with the same base address
 * and user agent, so a long transfer is not cut off by the 30-second API timeout.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PiperAgent.Contract;

namespace PiperAgent.Client;

/// <summary>
/// Owns the HttpClient created in the constructor; Dispose releases it, after which no call can be
/// made.
/// </summary>
public sealed class ServerClient : IDisposable
{
    private readonly HttpClient _http;

    public ServerClient(string server, string agentVersion)
    {
        // Request paths begin with "/", so under standard URI resolution they replace any path
        // segment in server and keep only its scheme, host and port.
        _http = new HttpClient { BaseAddress = new Uri(server), Timeout = TimeSpan.FromSeconds(30) };
        // The version becomes part of a product token, so "1.2.3" gives "PiperAgent/1.2.3";
        // ParseAdd throws if the result is not a valid header value.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PiperAgent/" + agentVersion);
    }

    public Task<SendResult<EnrollResponse>> EnrollAsync(EnrollRequest req, CancellationToken ct = default)
        => PostAsync<EnrollResponse>("/v1/enroll", req, st: null, gzip: false, ct);

    public Task<SendResult<HeartbeatResponse>> HeartbeatAsync(AgentState st, HeartbeatRequest req, CancellationToken ct = default)
        => PostAsync<HeartbeatResponse>("/v1/heartbeat", req, st, gzip: false, ct);

    public Task<SendResult<InventoryResponse>> SendInventoryAsync(AgentState st, Inventory inv, CancellationToken ct = default)
        => PostAsync<InventoryResponse>("/v1/inventory", inv, st, gzip: true, ct);

    public Task<SendResult<OrderResultResponse>> SendOrderResultAsync(AgentState st, OrderResultRequest req, CancellationToken ct = default)
        => PostAsync<OrderResultResponse>("/v1/order-result", req, st, gzip: false, ct);

    private async Task<SendResult<T>> PostAsync<T>(
        string path, object body, AgentState? st, bool gzip, CancellationToken ct)
    {
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, path);
            if (st is not null)
                msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", st.Secret);

            // With the shared options, properties are camel-cased and null properties are left out
            // of the body.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            if (gzip)
            {
                using var ms = new MemoryStream();
                // Disposing the gzip stream writes its final block, so ms is only read after this
                // using ends; leaveOpen keeps ms readable at that point.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                    gz.Write(bytes);
                msg.Content = new ByteArrayContent(ms.ToArray());
                // Only inventory uploads take this branch, and the header tells the server to
                // inflate the body before parsing it.
                msg.Content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                msg.Content = new ByteArrayContent(bytes);
            }
            // Set after both branches so the body is labelled as JSON whether or not it is
            // compressed.
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var resp = await _http.SendAsync(msg, ct);
            switch (resp.StatusCode)
            {
                case HttpStatusCode.OK:
                    // Only 200 reads a body; any other 2xx status falls to the default branch and
                    // reports ServerError.
                    return new SendResult<T>(SendStatus.Ok, await resp.Content.ReadFromJsonAsync<T>(Json, ct));
                case HttpStatusCode.Unauthorized:
                    return new SendResult<T>(SendStatus.Unauthorized, default);
                case HttpStatusCode.Forbidden:
                    return new SendResult<T>(SendStatus.Revoked, default);
                case HttpStatusCode.Conflict:
                    return new SendResult<T>(SendStatus.Conflict, default);
                case HttpStatusCode.TooManyRequests:
                    return new SendResult<T>(SendStatus.RateLimited, default);
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.RequestEntityTooLarge:
                case HttpStatusCode.UnprocessableEntity:
                    // The detail holds the numeric code, so a 413 reply yields Rejected with
                    // "413".
                    return new SendResult<T>(SendStatus.Rejected, default, ((int)resp.StatusCode).ToString());
                default:
                    return new SendResult<T>(SendStatus.ServerError, default, ((int)resp.StatusCode).ToString());
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Network failures, timeouts and unparseable response JSON all map to NetworkError,
            // with the exception type and message as the detail. The caller's own cancellation
            // propagates.
            return new SendResult<T>(SendStatus.NetworkError, default, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads a file with a larger timeout than the API calls, streaming
    /// to disk and hashing as it goes. Returns null on failure or if the
    /// download exceeds 'maxBytes'.
    /// </summary>
    public async Task<(string Sha256, long Bytes)?> DownloadAsync(
        string relativeUrl, string destPath, long maxBytes, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 60-minute cap is linked to the caller's token, and whichever fires first cancels
            // the transfer.
            cts.CancelAfter(TimeSpan.FromMinutes(60));
            using var http = new HttpClient
            {
                BaseAddress = _http.BaseAddress,
                Timeout = System.Threading.Timeout.InfiniteTimeSpan, // governed by ct
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd(_http.DefaultRequestHeaders.UserAgent.ToString());

            // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
            // rather than buffered whole in memory.
            using var resp = await http.GetAsync(relativeUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            // A declared length over the limit is refused before any file is created; without a
            // Content-Length header, the running count in the loop enforces the limit.
            if (resp.Content.Headers.ContentLength is { } declared && declared > maxBytes) return null;

            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token);
            await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var buf = new byte[81920];
            long total = 0;
            int read;
            while ((read = await src.ReadAsync(buf, cts.Token)) > 0)
            {
                total += read;
                // The size check comes before hashing and writing, so the chunk that crosses
                // maxBytes is neither hashed nor written.
                if (total > maxBytes) return null;
                sha.TransformBlock(buf, 0, read, null, 0);
                await dst.WriteAsync(buf.AsMemory(0, read), cts.Token);
            }
            // Finishing with an empty block completes the digest, and Hash is only filled after
            // that; the result is 64 lowercase hex characters.
            sha.TransformFinalBlock([], 0, 0);
            return (Convert.ToHexString(sha.Hash!).ToLowerInvariant(), total);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or OperationCanceledException)
        {
            // OperationCanceledException is caught here, so unlike PostAsync, the caller's own
            // cancellation also yields null instead of propagating.
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Case-insensitive property matching lets responses be read whatever casing the server uses,
    /// while writes stay camel-case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };
}
