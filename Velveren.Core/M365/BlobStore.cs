namespace Velveren.Core.M365;

using System.Security.Cryptography;

/// <summary>Inhalts-adressierter Datenspeicher (blobs/&lt;2&gt;/&lt;2&gt;/&lt;sha256&gt;); <see cref="Put"/> ist gleichzeitig ausführbar.</summary>
public sealed class BlobStore {
  /// <summary>Verzeichnis der Blobs unterhalb des Backup-Wurzelordners.</summary>
  public string Blobs { get; }

  public BlobStore(string root) {
    Blobs = Path.Combine(root, "blobs");
    Directory.CreateDirectory(Blobs);
  }

  /// <summary>Speichert <paramref name="data"/> als Blob; existiert bereits ein Blob gleichen Inhalts, wird er wiederverwendet.
  /// Liefert den kleingeschriebenen <c>sha256</c>-Hash und <c>true</c>, wenn der Blob neu geschrieben wurde.</summary>
  public (string Hash, bool New) Put(byte[] data) {
    // The hash is lowercase hex, 64 characters, so the two directory levels are its first four
    // characters.
    var hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    var dir = Path.Combine(Blobs, hash[..2], hash[2..4]);
    var file = Path.Combine(dir, hash);
    // An existing file is assumed to be complete, because blobs appear only through the atomic
    // move below.
    if (File.Exists(file)) return (hash, false); // Inhalt bereits bekannt (Deduplizierung)
    Directory.CreateDirectory(dir);
    // Writing to a uniquely named temp file and then moving it means readers never see a
    // half-written blob. Concurrent Put calls with the same content also don't write into one
    // file.
    var tmp = Path.Combine(dir, hash + "." + Guid.NewGuid().ToString("N")[..6] + ".part");
    File.WriteAllBytes(tmp, data);
    // Overwriting is harmless because a racing writer with the same hash wrote identical bytes.
    File.Move(tmp, file, overwrite: true);
    return (hash, true);
  }
}
