/*
 * Pairs this machine with a vault agent. HelloAsync reads the agent's identity and its clock
 * offset. PairAsync then rejects a clock offset above MaximumClockSkew, creates a P-256 client key
 * and posts a proof to the agent. The proof is an HMAC keyed by the normalized pairing code over
 * the agent key, the client public key and the device id. Network and protocol failures surface as
 * BackupException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Velveren.Core.Cloud;

/// <summary>
///  Kopplung dieses Rechners mit einem Velveren Vault Agent.
///  Der Rechner erzeugt sein Clientschluessel-Paar; der Kopplungsbeweis bindet den
///  angezeigten Agentschluessel, den Clientschluessel und die Geraeteidentitaet an den
///  Kopplungscode.
/// </summary>
public static class AgentPairingClient
{
    public const string ProofPrefix = "velveren-pair-v1";

    /// <summary>
    /// Largest tolerated clock difference in either direction; PairAsync compares it with the
    /// absolute skew, so exactly five minutes still passes.
    /// </summary>
    public static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(5);

    // Alphabet ohne I L O U; beim Normalisieren werden I und L zu 1, O zu 0 und U zu V.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Upper-cases each character, maps look-alike letters as noted above and drops everything
    /// outside Alphabet, so separators vanish: "il-ou" becomes "110V". Null or empty input gives an
    /// empty string.
    /// </summary>
    public static string Normalize(string input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        var sb = new StringBuilder();
        foreach (var ch in input)
        {
            var u = char.ToUpperInvariant(ch);
            var mapped = u switch { 'I' or 'L' => '1', 'O' => '0', 'U' => 'V', _ => u };
            if (Alphabet.Contains(mapped)) sb.Append(mapped);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Joins prefix, agent key, client key and device id with \n and signs this with HMAC-SHA256.
    /// The key is the ASCII form of the normalized code, so differently typed forms of one code
    /// give the same proof. The 32-byte result is returned as 64 lowercase hex characters.
    /// </summary>
    public static string Proof(string code, string agentPublicKey, string clientPublicKey, string deviceId)
    {
        var message = $"{ProofPrefix}\n{agentPublicKey}\n{clientPublicKey}\n{deviceId}";
        var key = Encoding.ASCII.GetBytes(Normalize(code));
        var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>
    /// Frage-Endpoint (keine Anmeldung): der angebotene Agent, sein Kopplungszustand und
    /// der Zeitunterschied gegenueber diesem Rechner.
    /// </summary>
    public static async Task<Hello> HelloAsync(string server)
    {
        using var http = AgentStore.CreateClient(null);
        HttpResponseMessage response;
        byte[] raw;
        try
        {
            response = await http.GetAsync(server + "/v1/pair/hello");
            raw = await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or UriFormatException or InvalidOperationException)
        {
            // Transport errors, bad server strings and cancellations, including timeouts, all
            // become one BackupException naming the server.
            throw new BackupException("Unter " + server + " antwortet kein Velveren Vault Agent: " + ex.Message);
        }
        JsonObject? body = null;
        try { body = JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { /* nicht JSON */ }
        // Non-JSON or non-object bodies leave body null and fail here as well; agentId, publicKey
        // and fingerprint are required.
        if (response.StatusCode != HttpStatusCode.OK
            || body?.Str("agentId") is null
            || body.Str("publicKey") is null
            || body.Str("fingerprint") is null)
            throw new BackupException("Unter " + server + " antwortet kein Velveren Vault Agent.");
        // pairingOpen defaults to false and version to empty. A Date header of 12:03:00 read at
        // 12:00:00 gives +3 minutes. Without that header the skew is zero, so the check in
        // PairAsync cannot fail.
        return new Hello(
            body.Str("agentId")!,
            body.Str("publicKey")!,
            body.Str("fingerprint")!,
            body.Bool("pairingOpen") ?? false,
            body.Str("version") ?? "",
            // Positiv = die Uhr des Agents geht gegenueber diesem Rechner vor.
            response.Headers.Date is { } date ? date - DateTimeOffset.UtcNow : TimeSpan.Zero);
    }

    /// <summary>Angebotener Agent, sein Kopplungszustand und der Zeitunterschied gegenueber
    /// diesem Rechner.</summary>
    public sealed record Hello(
        string AgentId, string PublicKey, string Fingerprint, bool PairingOpen,
        string Version, TimeSpan ClockSkew);

    public static async Task<AgentPairing> PairAsync(string server, string code, string deviceId, string deviceName)
    {
        // Zeitunterschied vor der Kopplung pruefen: sonst stimmen Zeitstempel und
        // Schonfristen der Sicherungen nicht.
        var hello = await HelloAsync(server);
        // Duration() makes the check symmetric: a skew of -7.8 minutes fails and is reported as 7,
        // since the cast truncates.
        if (hello.ClockSkew.Duration() > MaximumClockSkew)
        {
            var minutes = (int)hello.ClockSkew.Duration().TotalMinutes;
            throw new BackupException(
                $"Die Uhr des Agents weicht um rund {minutes} Minuten von " +
                "diesem Rechner ab. Bitte auf dem NAS die Uhrzeit (NTP) korrigieren und erneut koppeln - " +
                "sonst stimmen Zeitstempel und Schonfristen der Sicherungen nicht.");
        }

        // A new key is made on every call; only its public part, as base64 SubjectPublicKeyInfo,
        // is sent and put into the result.
        using var clientKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var clientPublicKey = Convert.ToBase64String(clientKey.ExportSubjectPublicKeyInfo());
        var proof = Proof(code, hello.PublicKey, clientPublicKey, deviceId);

        using var http = AgentStore.CreateClient(hello.PublicKey);
        var body = new JsonObject
        {
            ["deviceId"] = deviceId,
            ["name"] = deviceName,
            ["publicKey"] = clientPublicKey,
            ["proof"] = proof,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, server + "/v1/pair")
        {
            Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToJsonString())),
        };
        // ByteArrayContent has no content type of its own, so JSON is declared here.
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        try
        {
            using var response = await http.SendAsync(request);
            var raw = await response.Content.ReadAsByteArrayAsync();
            JsonObject? reply = null;
            try { reply = JsonNode.Parse(raw) as JsonObject; }
            catch (System.Text.Json.JsonException) { /* unverwertbare Antwort */ }
            // The agent's own error text is preferred; otherwise the message names the status,
            // e.g. HTTP 403.
            if (response.StatusCode != HttpStatusCode.OK || reply?.Str("token") is null)
                throw new BackupException(reply?.Str("error") ?? $"Die Kopplung ist fehlgeschlagen (HTTP {(int)response.StatusCode}).");
            // Identity fields missing from the reply fall back to the HelloAsync values; the token
            // has no fallback.
            return new AgentPairing(
                server,
                reply.Str("agentId") ?? hello.AgentId,
                reply.Str("publicKey") ?? hello.PublicKey,
                reply.Str("fingerprint") ?? hello.Fingerprint,
                deviceId,
                reply.Str("token")!,
                clientPublicKey);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The BackupException thrown inside the try does not match this filter and reaches the
            // caller unchanged.
            throw new BackupException("Der Vault Agent unter " + server + " ist nicht erreichbar: " + ex.Message);
        }
    }
}
