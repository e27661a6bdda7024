/*
 * Keeps each secret as a generic Windows credential whose target name is the item. The secret is
 * written as UTF-8 bytes through the advapi32 credential functions and read back the same way.
 * Available is simply a Load that finds something.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Velveren.Core.M365;

/// <summary>Generic credentials in the Windows Credential Manager, one per item.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ISecretStore
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;

    public void Store(string item, string secret)
    {
        var blob = Encoding.UTF8.GetBytes(secret);
        // At least one byte is allocated, so an empty secret still has a valid buffer while
        // CredentialBlobSize stays 0.
        var handle = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, handle, blob.Length);
            // The target name is the item, so storing the same item again replaces the earlier
            // secret. Local-machine persistence keeps it across logons of this Windows user on
            // this computer.
            var cred = new Credential
            {
                Type = CredTypeGeneric, TargetName = item, UserName = Environment.UserName,
                CredentialBlobSize = blob.Length, CredentialBlob = handle, Persist = CredPersistLocalMachine,
            };
            // The unmanaged buffer is freed in the finally block whether or not the write
            // succeeded; a failed write reports the Win32 error code.
            if (!CredWrite(ref cred, 0))
                throw new BackupException($"Geheimnis „{item}“ konnte nicht gespeichert werden (Fehler {Marshal.GetLastWin32Error()}).");
        }
        finally { Marshal.FreeHGlobal(handle); }
    }

    public string? Load(string item)
    {
        // Any failure of CredRead, including an item that does not exist, returns null rather than
        // throwing.
        if (!CredRead(item, CredTypeGeneric, 0, out var ptr)) return null;
        try
        {
            var cred = Marshal.PtrToStructure<Credential>(ptr);
            var blob = new byte[cred.CredentialBlobSize];
            // A stored empty secret comes back as "" rather than null, so Available still reports
            // it as present.
            if (blob.Length > 0) Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally { CredFree(ptr); }
    }

    public bool Available(string item) => Load(item) != null;

    /// <summary>
    /// Field order and types must match the native CREDENTIALW layout, since the struct is
    /// marshalled both into CredWrite and out of CredRead's buffer; LastWritten stands for the
    /// 8-byte FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
