// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), compiled into Dralevel
// only when it is not built on Windows. It seals with AES-GCM under a key derived from the user (or,
// for LocalMachine, the machine) and the optional entropy; Unprotect throws on anything it did not
// seal that way.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(optionalEntropy, scope), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not sealed.");
        var data = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy, scope), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), data);
        return data;
    }

    static byte[] Key(byte[]? entropy, DataProtectionScope scope) => SHA256.HashData(
        [.. Text.Encoding.UTF8.GetBytes(scope == DataProtectionScope.CurrentUser ? "user:" + Environment.UserName : "machine:"
            + Environment.MachineName), .. entropy ?? []]);
}
