/*
 * Checks that IsProUnlocked refuses a missing file, a key signed by an unrelated key pair, and
 * malformed text. Each test gets its own random temp folder, deleted afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using AudioEditorWPF;
using Xunit;

public class LicenseValidatorTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private string LicensePath => Path.Combine(_dir, "license.dat");

    public LicenseValidatorTests()
    {
        Directory.CreateDirectory(_dir);
        // Each test starts from a cleared validator cache, whatever earlier tests ran.
        LicenseValidator.InvalidateCache();
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void MissingLicenseFileIsNotPro()
    {
        // Nothing is written to LicensePath here, so the file is absent.
        Assert.False(LicenseValidator.IsProUnlocked(LicensePath));
    }

    [Fact]
    public void KeySignedByAnotherKeyPairIsRefused()
    {
        // Builds a key shaped as Base64 payload, a dot, then Base64 signature, but signed with a
        // freshly generated P-256 key pair.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = Encoding.UTF8.GetBytes("user@example.com|pro");
        var signature = other.SignData(payload, HashAlgorithmName.SHA256);
        var key = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);
        File.WriteAllText(LicensePath, key);

        Assert.False(LicenseValidator.IsProUnlocked(LicensePath));
    }

    [Fact]
    public void MalformedKeyInFileIsNotPro()
    {
        // The part after the dot is not valid Base64; an exception instead of false would fail
        // this test.
        File.WriteAllText(LicensePath, "not-a-key.%%%");

        Assert.False(LicenseValidator.IsProUnlocked(LicensePath));
    }
}
