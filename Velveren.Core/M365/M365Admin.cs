namespace Velveren.Core.M365;

/// <summary>
/// The app's secrets (M365 client secrets, cloud pairing, vault key, entitlement): in the Windows
/// Credential Manager on Windows, in per-user files elsewhere.
/// </summary>
public static class M365Admin
{
    public static string LoadSecret(string item) => SecretStore.Load(item);

    public static class SecretStore
    {
        private static readonly ISecretStore Secrets = OperatingSystem.IsWindows()
            ? new WindowsCredentialStore() : new FileSecretStore(null);

        /// <summary>An item that was never stored is an error; an empty stored value is returned as it is.</summary>
        public static string Load(string item) =>
            Secrets.Load(item) ?? throw new BackupException($"Kein gespeichertes Geheimnis „{item}“ gefunden.");

        public static void Store(string item, string secret) => Secrets.Store(item, secret);
    }
}
