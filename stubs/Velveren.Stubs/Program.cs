// Starts one stand-in from the command line, bound to 127.0.0.1:
//   dotnet run --project stubs/Velveren.Stubs -- graph|agent|portal [port]
using Velveren.Stubs;

var kind = args.FirstOrDefault() ?? "";
var port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 0;
switch (kind)
{
    case "graph":
        var tenant = GraphTenant.Sample();
        var app = tenant.AddApp(consented: true);
        var (graph, url) = await GraphStub.StartAsync(tenant, port);
        Console.WriteLine($"Graph: {url}/v1.0  Anmeldung: {url}/login  Tenant: {tenant.TenantId}");
        Console.WriteLine($"Client-ID: {app.ClientId}  Geheimnis: {app.Secrets[0]}  Setup-Client: {tenant.SetupClientId}");
        Console.WriteLine($"VELVEREN_GRAPH_BASE={url}/v1.0 VELVEREN_LOGIN_BASE={url}/login");
        await graph.WaitForShutdownAsync();
        break;
    case "agent":
        var folder = Directory.CreateTempSubdirectory("velveren-agent-").FullName;
        var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        await using (var agent = await AgentStub.StartAsync(folder, code, port))
        {
            Console.WriteLine($"Vault Agent: {agent.Url}  Kopplungscode: {code}  Ablage: {folder}");
            Console.WriteLine($"VELVEREN_RELEASE_URL={agent.DownloadUrl}/release.json");
            await agent.WaitForShutdownAsync();
        }
        break;
    case "portal":
        await using (var portal = await PortalStub.StartAsync(Directory.CreateTempSubdirectory("velveren-portal-").FullName, port))
        {
            Console.WriteLine($"Portal: {portal.Url}  Kopplungscode: {portal.AddPairingCode("kunde@example.test")}");
            Console.WriteLine($"Update-Abfrage: {portal.Url}/api/app-update");
            await portal.WaitForShutdownAsync();
        }
        break;
    default:
        Console.Error.WriteLine("Aufruf: Velveren.Stubs graph|agent|portal [port]");
        return 2;
}
return 0;
