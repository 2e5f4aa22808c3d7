using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace AudioEditorWPF;

/// <summary>
/// Offline licence check. A key is "payload.signature", both parts Base64: the signature is ECDSA
/// P-256 with SHA-256 over the payload bytes. Only the public half of the signing key ships here,
/// so keys can be checked but not made.
/// </summary>
public static class LicenseValidator
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEWzaTLqesKv4mbWNglgb6FrYQZx3KX+ELR3DXi9OtfEMt7VpzBzYpmeFYzFw2yA7Te6iNm4rAeUkgoAh8rKDnfw==";

    // Answers are cached per licence path, since the UI asks on every refresh; InvalidateCache
    // makes the next read see a written or deleted file.
    private static readonly Dictionary<string, bool> _cache = new();

    public static bool IsProUnlocked(string licensePath)
    {
        if (_cache.TryGetValue(licensePath, out var cached)) return cached;
        bool pro;
        // A missing or unreadable file means no Pro, never an exception.
        try { pro = File.Exists(licensePath) && IsValidKey(File.ReadAllText(licensePath)); }
        catch { pro = false; }
        _cache[licensePath] = pro;
        return pro;
    }

    public static void InvalidateCache() => _cache.Clear();

    public static bool IsValidKey(string key)
    {
        var parts = key.Trim().Split('.');
        if (parts.Length != 2) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]),
                                    HashAlgorithmName.SHA256);
        }
        catch (FormatException) { return false; }
    }
}
