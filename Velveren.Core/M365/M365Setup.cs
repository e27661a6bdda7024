/*
 * Gets a tenant ready for the backup engine in one pass. The admin signs in through the browser,
 * and the resulting delegated token is used to read the tenant id, find Graph's service principal
 * and the role ids behind Permissions, create an app registration and its service principal, grant
 * each role, and add a client secret, which goes into the secret store. OneClickSetupAsync runs
 * this whole sequence. WaitUntilReadyAsync is meant to follow it and polls with the stored secret
 * until the new registration can connect. SignInAsync and Base64Url only serve the sign-in step.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Velveren.Core.M365;

/// <summary>
/// One-click access to a tenant: the admin signs in once in the browser (authorization code with
/// PKCE, answered on a <see cref="LoopbackReceiver"/>); then, on the admin's behalf, an app
/// registration with the read permissions the engine needs is created, consented and given a
/// client secret, which goes into the secret store.
/// </summary>
public static class M365Setup
{
    /// <summary>
    /// SecretItem is the name of the secret-store entry ("velveren-m365-" plus the client id), not
    /// the secret itself; WaitUntilReadyAsync takes that name and loads the secret on its own.
    /// </summary>
    public sealed record SetupResult(string TenantId, string ClientId, string SecretItem);

    /// <summary>Graph application permissions of the backup app: mail (read and restore), files, sites and Teams.</summary>
    internal static readonly string[] Permissions =
    [
        "User.Read.All", "Mail.ReadWrite", "Files.Read.All", "Sites.Read.All",
        "Team.ReadBasic.All", "Channel.ReadBasic.All", "ChannelMessage.Read.All", "Chat.Read.All",
    ];

    /// <summary>
    /// Application.ReadWrite.All covers creating the registration and its password,
    /// AppRoleAssignment.ReadWrite.All the role grants, and Organization.Read.All the tenant
    /// lookup; of the token reply only access_token is ever read.
    /// </summary>
    private const string DelegatedScopes =
        "https://graph.microsoft.com/Application.ReadWrite.All https://graph.microsoft.com/AppRoleAssignment.ReadWrite.All https://graph.microsoft.com/Organization.Read.All offline_access";

    public static async Task<SetupResult> OneClickSetupAsync(string clientId, HttpClient? http,
        Action<string> openUrl, Action<string> progress)
    {
        // A client is created here only when none is passed in, and the finally block disposes
        // only that self-made client.
        var client = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        try
        {
            var token = await SignInAsync(clientId, client, openUrl, progress);
            var graph = new DelegatedGraph(token, client);

            progress("Tenant wird gelesen …");
            // The tenant id is the id of the first organization returned; with no organization or
            // no id the setup stops before anything is created.
            var tenantId = (await graph.CallAsync("GET", "/organization")).Arr("value").Objects().FirstOrDefault().Str("id")
                ?? throw new BackupException("Der Tenant des Kontos konnte nicht ermittelt werden.");

            progress("App-Registrierung wird angelegt …");
            var graphSp = await graph.FirstAsync("/servicePrincipals", $"appId eq '{M365Endpoints.GraphAppId}'", "id,appRoles")
                ?? throw new BackupException("Microsoft Graph ist in diesem Tenant nicht verfügbar.");
            // Only roles whose value is in Permissions are kept. If the tenant lacks one of them,
            // for example 7 found for 8 wanted, the count check below aborts before any
            // registration is written.
            var roles = graphSp.Arr("appRoles").Objects()
                .Where(r => Permissions.Contains(r.Str("value")) && r.Str("id") != null)
                .Select(r => r.Str("id")!).ToList();
            if (roles.Count != Permissions.Length)
                throw new BackupException("Nicht alle benötigten Berechtigungen sind in diesem Tenant verfügbar.");
            // Listing the role ids as type Role only declares application permissions on the
            // registration; they take effect through the assignments made further down.
            var app = await graph.CallAsync("POST", "/applications", new JsonObject
            {
                ["displayName"] = "Velveren Backup",
                ["signInAudience"] = "AzureADMyOrg",
                ["requiredResourceAccess"] = new JsonArray(new JsonObject
                {
                    ["resourceAppId"] = M365Endpoints.GraphAppId,
                    ["resourceAccess"] = new JsonArray(roles.Select(id => (JsonNode?)new JsonObject { ["id"] = id, ["type"] = "Role" }).ToArray()),
                }),
            });
            var appId = app.Str("appId") ?? throw new BackupException("Die App-Registrierung ist fehlgeschlagen.");
            // Role assignments name a service principal, not an application, so the app's
            // principal must exist before the grant loop.
            var sp = await graph.CallAsync("POST", "/servicePrincipals", new JsonObject { ["appId"] = appId });

            progress("Berechtigungen werden erteilt …");
            // One assignment per role, all on Graph's service principal as the resource with the
            // new principal as the holder; this stands in for admin consent.
            foreach (var role in roles)
                await graph.CallAsync("POST", $"/servicePrincipals/{graphSp.Str("id")}/appRoleAssignedTo", new JsonObject
                {
                    ["principalId"] = sp.Str("id"), ["resourceId"] = graphSp.Str("id"), ["appRoleId"] = role,
                });

            progress("Zugangsschlüssel wird erzeugt …");
            // addPassword is addressed by the application's object id (app "id"), while the client
            // id (appId) is what sign-in and the secret-store name use.
            var password = await graph.CallAsync("POST", $"/applications/{app.Str("id")}/addPassword", new JsonObject
            {
                ["passwordCredential"] = new JsonObject { ["displayName"] = "Velveren" },
            });
            var secret = password.Str("secretText") ?? throw new BackupException("Der Zugangsschlüssel konnte nicht erzeugt werden.");
            var item = "velveren-m365-" + appId;
            // The secret is stored before the result is returned. The item name comes from the new
            // client id, so each run of the setup writes a separate entry.
            M365Admin.SecretStore.Store(item, secret);
            return new SetupResult(tenantId, appId, item);
        }
        catch (GraphException e)
        {
            // Only GraphException is translated here; BackupExceptions thrown inside the try pass
            // through with their own message.
            throw new BackupException($"Einrichtung fehlgeschlagen: {e.Message}");
        }
        finally
        {
            if (http == null) client.Dispose();
        }
    }

    /// <summary>
    /// A new app registration needs a while before Microsoft accepts its secret and permissions:
    /// tries the connection up to <paramref name="attempts"/> times, <paramref name="seconds"/> apart.
    /// </summary>
    public static async Task<List<M365Engine.MailboxInfo>> WaitUntilReadyAsync(string tenantId, string clientId,
        string secretItem, HttpClient? http, int attempts, int seconds, Action<string> progress)
    {
        var secret = M365Admin.LoadSecret(secretItem);
        // The attempt counter starts at 1. With attempts 5 and seconds 10, attempts 1 to 4 report
        // and wait 10 s each, and a failure on attempt 5 hits the second catch and throws. With
        // attempts of 1 or less, the first failure throws at once. Exceptions other than
        // GraphException leave the loop immediately.
        for (int attempt = 1; ; attempt++)
        {
            try { return await M365Engine.VerifyConnectionAsync(tenantId, clientId, secret, http); }
            catch (GraphException e) when (attempt < attempts)
            {
                progress($"Microsoft richtet den Zugriff noch ein … (Versuch {attempt} von {attempts}: {e.Message})");
            }
            catch (GraphException e)
            {
                throw new BackupException($"Der Zugriff ist noch nicht bereit: {e.Message} Später mit „Verbindung prüfen“ erneut versuchen.");
            }
            await Task.Delay(TimeSpan.FromSeconds(seconds));
        }
    }

    /// <summary>Interactive sign-in of the admin; returns a delegated Graph token.</summary>
    private static async Task<string> SignInAsync(string clientId, HttpClient http, Action<string> openUrl, Action<string> progress)
    {
        // The receiver stays open until the token exchange is done, because its port is part of
        // the redirect URI that both requests must repeat exactly.
        using var receiver = new LoopbackReceiver();
        var redirect = $"http://localhost:{receiver.Port}/";
        // PKCE: 32 random bytes give a 43-character verifier. Only its SHA-256 challenge goes to
        // the browser, and the verifier itself is sent only in the token request.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // A random state ties the redirect to this request; an answer with a different or missing
        // state is refused below.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        openUrl($"{M365Endpoints.LoginBase}/organizations/oauth2/v2.0/authorize?client_id={Uri.EscapeDataString(clientId)}" +
            $"&response_type=code&redirect_uri={Uri.EscapeDataString(redirect)}&scope={Uri.EscapeDataString(DelegatedScopes)}" +
            $"&code_challenge={challenge}&code_challenge_method=S256&state={state}&prompt=select_account");
        progress("Warte auf die Anmeldung im Browser …");
        var answer = await receiver.WaitForRedirectAsync(300);
        // An error answer is reported before the state check, using error_description when present
        // and the bare error code otherwise.
        if (answer.TryGetValue("error", out var error))
            throw new BackupException("Microsoft-Anmeldung abgelehnt: " + (answer.GetValueOrDefault("error_description") ?? error));
        if (answer.GetValueOrDefault("state") != state)
            throw new BackupException("Die Antwort der Microsoft-Anmeldung passt nicht zu dieser Anfrage.");

        progress("Anmeldung wird bestätigt …");
        using var response = await http.PostAsync($"{M365Endpoints.LoginBase}/organizations/oauth2/v2.0/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["client_id"] = clientId, ["code"] = answer["code"],
                ["redirect_uri"] = redirect, ["code_verifier"] = verifier, ["scope"] = DelegatedScopes,
            }));
        JsonObject? reply = null;
        // A body that is not JSON leaves reply null, so the failure text falls back from
        // error_description to error to the HTTP status, for example "HTTP 502".
        try { reply = JsonNode.Parse(await response.Content.ReadAsByteArrayAsync()) as JsonObject; } catch (JsonException) { }
        return reply.Str("access_token")
            ?? throw new BackupException("Microsoft-Anmeldung fehlgeschlagen: " + (reply.Str("error_description") ?? reply.Str("error") ?? $"HTTP {(int)response.StatusCode}"));
    }

    /// <summary>
    /// Standard Base64 turned into the URL-safe alphabet without padding, as PKCE requires; 32
    /// bytes give 44 characters with one '=', trimmed to 43.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
