/*
 * Checks that UpdateManifest reads and refuses manifests, that OfferTo decides offers by comparing
 * UpdateVersion values, and that UpdateSignature verifies RSA SHA-256 PKCS#1 signatures, both
 * against a given key and against its built-in release key. Parse throws on bad input, while
 * ParseSigned turns a manifest it cannot use into one marked NeedsNewerLauncher and gives the
 * reason as a problem text.
 */
using System.Security.Cryptography;
using System.Text;
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

public class UpdateManifestTests
{
    /// <summary>
    /// Builds a manifest with a single Linux download; each argument replaces one part of it so a
    /// test can break just that part.
    /// </summary>
    internal static string Manifest(string version = "1.4.2", string folder = "r142", string linux = "\"file\": \"a.tar.gz\", \"size\": 10, \"sha256\": \"" + Hash + "\"") =>
        "{\"version\": \"" + version + "\", \"folder\": \"" + folder + "\", \"downloads\": {\"linux\": {" + linux + "}}}";

    private const string Hash = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void ParseReadsTheReleaseAndItsDownloadForEachPlatform()
    {
        UpdateManifest manifest = UpdateManifest.Parse(Manifest());
        Assert.Equal(("1.4.2", "r142", false), (manifest.Version, manifest.Folder, manifest.NeedsNewerLauncher));
        UpdateDownload linux = manifest.For(UpdatePlatformKind.Linux);
        // The hash is stored in lower case, whatever case the manifest uses.
        Assert.Equal(("a.tar.gz", 10L, Hash.ToLowerInvariant()), (linux.File, linux.Size, linux.Sha256));
        Assert.Null(manifest.For(UpdatePlatformKind.Windows));
        Assert.Null(manifest.For(UpdatePlatformKind.Mac));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"version\": {}, \"folder\": \"r\"}")]
    [InlineData("{\"version\": \"1.4\", \"folder\": \"r\"}")]
    [InlineData("{\"version\": \"1.4.2\", \"folder\": \"a..b\"}")]
    [InlineData("{\"version\": \"1.4.2\", \"folder\": \"a/b\"}")]
    [InlineData("{\"version\": \"1.4.2\"}")]
    public void AManifestWithoutAReadableVersionOrAFolderOfItsOwnIsRefused(string json)
    {
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(json));
        // For the same input ParseSigned throws nothing: it returns a manifest that needs a newer
        // launcher, together with the reason.
        Assert.True(UpdateManifest.ParseSigned(json, out string problem).NeedsNewerLauncher);
        Assert.NotNull(problem);
    }

    [Theory]
    [InlineData("\"file\": \"../a\", \"size\": 10, \"sha256\": \"" + Hash + "\"")]
    [InlineData("\"file\": \"a\", \"size\": 0, \"sha256\": \"" + Hash + "\"")]
    [InlineData("\"file\": \"a\", \"size\": 10, \"sha256\": \"0123\"")]
    [InlineData("\"size\": 10, \"sha256\": \"" + Hash + "\"")]
    public void ADownloadWithoutABareFileASizeAndAHashIsRefused(string linux)
    {
        // Refused in turn: a file with a path part, a size of 0, a hash that is too short, and a
        // missing file name.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(Manifest(linux: linux)));
    }

    [Fact]
    public void ANewerFormatNeedsANewerLauncherWhateverItHolds()
    {
        // Format 2 is marked as needing a newer launcher before the bad version and folder are
        // looked at, so no problem is given; format 1 parses normally.
        UpdateManifest manifest = UpdateManifest.ParseSigned("{\"format\": 2, \"version\": \"x\", \"folder\": \"../\"}", out string problem);
        Assert.True(manifest.NeedsNewerLauncher);
        Assert.Null(problem);
        Assert.False(UpdateManifest.Parse("{\"format\": 1, \"version\": \"1.0.0\", \"folder\": \"r\"}").NeedsNewerLauncher);
    }

    [Fact]
    public void OnlyANewerReleaseIsOfferedAndTheOfficialServerNeedsIt()
    {
        UpdateManifest manifest = UpdateManifest.Parse(Manifest("1.4.2"));
        // 1.4.1 is older than 1.4.2, and a player joining the PE Classic server must update, so
        // the offer is Required.
        Assert.Equal(UpdateOffer.Required, manifest.OfferTo("1.4.1", joinsPeClassicServer: true));
        // "1.4.2-7" carries a suffix, so it sorts before 1.4.2; without the server, the offer is
        // Optional.
        Assert.Equal(UpdateOffer.Optional, manifest.OfferTo("1.4.2-7", joinsPeClassicServer: false));
        Assert.Equal(UpdateOffer.None, manifest.OfferTo("1.4.2", true));
        Assert.Equal(UpdateOffer.None, manifest.OfferTo("1.10.0", true));
        // "0.0" has only two parts and does not parse, so nothing is offered.
        Assert.Equal(UpdateOffer.None, manifest.OfferTo("0.0", true));
    }

    [Fact]
    public void VersionsOrderByNumberAndARelease()
    {
        // Spaces are trimmed and a leading zero is dropped, while all of "rc-2" after the first
        // '-' is kept as the suffix.
        Assert.True(UpdateVersion.TryParse(" 01.4.1-rc-2 ", out UpdateVersion version));
        Assert.Equal(("rc-2", "1.4.1-rc-2"), (version.Suffix, version.ToString()));
        Assert.False(UpdateVersion.TryParse("1.4.+1", out _));
        Assert.False(UpdateVersion.TryParse("1.4.1.0", out _));
        Assert.True(new UpdateVersion(1, 10, 0).CompareTo(new UpdateVersion(1, 9, 9)) > 0);
        // A version with a suffix sorts before the same numbers without one, and two suffixes
        // compare as equal whatever their text.
        Assert.True(new UpdateVersion(1, 4, 1).CompareTo(new UpdateVersion(1, 4, 1, "3")) > 0);
        Assert.True(new UpdateVersion(1, 4, 1, "3").CompareTo(new UpdateVersion(1, 4, 1)) < 0);
        Assert.Equal(0, new UpdateVersion(1, 4, 1, "3").CompareTo(new UpdateVersion(1, 4, 1, "4")));
    }

    [Fact]
    public void ASignatureHoldsOnlyForTheDataAndKeyItWasMadeWith()
    {
        byte[] data = Encoding.UTF8.GetBytes(Manifest());
        using RSA key = RSA.Create(2048);
        RSAParameters open = key.ExportParameters(false);
        byte[] signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.True(UpdateSignature.Verify(data, signature, open.Modulus!, open.Exponent!));
        Assert.True(UpdateSignature.Verify(data, signature, [0, .. open.Modulus!], open.Exponent!));

        byte[] changed = (byte[])data.Clone();
        changed[5] ^= 1;
        Assert.False(UpdateSignature.Verify(changed, signature, open.Modulus!, open.Exponent!));
        Assert.False(UpdateSignature.Verify(data, [0, .. signature], open.Modulus!, open.Exponent!));
        Assert.False(UpdateSignature.Verify(data, signature[1..], open.Modulus!, open.Exponent!));
        // The modulus bytes used as the signature are refused too.
        Assert.False(UpdateSignature.Verify(data, open.Modulus!, open.Modulus!, open.Exponent!));
    }

    [Fact]
    public void TheReleaseKeyRefusesAnyOtherKeysSignature()
    {
        byte[] data = Encoding.UTF8.GetBytes(Manifest());
        using RSA other = RSA.Create(3072);
        byte[] signature = other.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The two-argument Verify checks against the built-in release key; VerifyFile takes base64
        // text with a trailing newline, and for text that is not base64 it returns false.
        Assert.False(UpdateSignature.Verify(data, signature));
        Assert.False(UpdateSignature.VerifyFile(data, Encoding.ASCII.GetBytes(Convert.ToBase64String(signature) + "\n")));
        Assert.False(UpdateSignature.VerifyFile(data, Encoding.ASCII.GetBytes("not base64!")));
    }
}
