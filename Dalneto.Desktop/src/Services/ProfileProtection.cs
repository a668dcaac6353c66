/*
 * Encrypts and decrypts profile bytes for the current user. On Windows both directions use DPAPI
 * with CurrentUser scope and the directory is not touched. On other platforms they use AES-GCM
 * with a 32-byte key stored in profile.key inside the given directory. Protect creates that key on
 * first use, while Unprotect requires it to exist already, and both wipe the key bytes after use.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Dalneto.Desktop.Services;

/// <summary>Authenticated profile encryption (versioned, key protected by the user OS profile UID/ACL).</summary>
internal static class ProfileProtection
{
    const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    internal static void PrepareDirectory(string directory)
    {
        if (OperatingSystem.IsWindows()) { Directory.CreateDirectory(directory); return; }
        if (new DirectoryInfo(directory).LinkTarget is not null)
            throw new IOException("Profile directory must not be a symbolic link.");
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The mode is set again because CreateDirectory leaves an existing directory's mode
        // unchanged and the umask can narrow a new directory's mode, so this leaves exactly 0700.
        File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Returns the raw key, and the caller must zero the array. When create is false, a missing
    /// file ends in an exception instead of producing a new key.
    /// </summary>
    private static byte[] Key(string directory, bool create)
    {
        PrepareDirectory(directory);
        var path = Path.Combine(directory, "profile.key");
        if (create && !File.Exists(path))
        {
            var created = RandomNumberGenerator.GetBytes(32);
            try
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    UnixCreateMode = OperatingSystem.IsWindows() ? null : PrivateFile,
                };
                // CreateNew with no sharing lets only one concurrent creator write the file. A
                // process that loses the race gets an IOException, and once the file exists it
                // goes on to read the winner's key.
                try
                {
                    using (FileStream file = new(path, options))
                    {
                        file.Write(created);
                        // Forces the key onto disk before any data is encrypted with it.
                        file.Flush(flushToDisk: true);
                    }
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another concurrent startup created the key; use that value.
                }
            }
            finally { CryptographicOperations.ZeroMemory(created); }
        }
        if (new FileInfo(path).LinkTarget is not null) throw new IOException("Profile key must not be a symbolic link.");
        // Any permission bit beyond owner read and write is rejected: 0640 fails, while 0400
        // passes.
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(path) & ~PrivateFile) != 0)
            throw new IOException("Profile key permissions must be 0600.");
        var bytes = File.ReadAllBytes(path);
        // A truncated or padded key file is rejected, and the bytes read are wiped first.
        if (bytes.Length != 32) { CryptographicOperations.ZeroMemory(bytes); throw new CryptographicException("Invalid profile key."); }
        return bytes;
    }

    internal static byte[] Protect(byte[] clear, string directory)
    {
        if (OperatingSystem.IsWindows()) return System.Security.Cryptography.ProtectedData.Protect(clear, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var key = Key(directory, true);
        try
        {
            // The layout is bytes 0-3 for the header tag, 4-15 for the random nonce, 16-31 for the
            // GCM tag, and 32 onward for the ciphertext; a 10-byte input gives a 42-byte output.
            var output = new byte[32 + clear.Length];
            "ZND1"u8.CopyTo(output);
            RandomNumberGenerator.Fill(output.AsSpan(4, 12));
            using AesGcm gcm = new(key, 16);
            // The header is passed as associated data, so changing it makes decryption fail
            // authentication.
            gcm.Encrypt(output.AsSpan(4, 12), clear, output.AsSpan(32), output.AsSpan(16, 16), output.AsSpan(0, 4));
            return output;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    internal static byte[] Unprotect(byte[] encrypted, string directory)
    {
        if (OperatingSystem.IsWindows()) return System.Security.Cryptography.ProtectedData.Unprotect(encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The 32-byte minimum covers header, nonce and tag; an input of exactly 32 bytes decrypts
        // to an empty array.
        if (encrypted.Length < 32 || !encrypted.AsSpan(0, 4).SequenceEqual("ZND1"u8))
            throw new CryptographicException("Invalid protected profile.");
        var key = Key(directory, false);
        var clear = new byte[encrypted.Length - 32];
        try
        {
            using AesGcm gcm = new(key, 16);
            // Decrypt throws on a wrong key or any altered byte, and the catch wipes the partly
            // written plaintext before rethrowing.
            gcm.Decrypt(encrypted.AsSpan(4, 12), encrypted.AsSpan(32), encrypted.AsSpan(16, 16), clear, encrypted.AsSpan(0, 4));
            return clear;
        }
        catch { CryptographicOperations.ZeroMemory(clear); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
