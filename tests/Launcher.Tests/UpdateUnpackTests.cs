/*
 * Tests UpdateUnpack on zip and tar.gz archives, and the whole path of a release from signed
 * manifest to staged files, swap and commit. Each test gets a fresh temporary folder that Dispose
 * deletes with everything in it. The Unpack helper polls Done, calls Stop, and returns Error,
 * which is null on success. TarGz and Zip write each file's own path as its content, so later
 * checks can tell which archive entry landed where.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PEClassic.Update;
using Xunit;

namespace PEClassic.Tests;

public class UpdateUnpackTests : IDisposable
{
    /// <summary>
    /// The "unpack " prefix puts a space in every path these tests use.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("unpack ").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AZipGivesOnlyWhatLiesUnderItsGameFolder()
    {
        // Only entries under the "PE Classic/" top folder are staged, with that prefix removed.
        // The folder entry, readme.txt and Other/y.txt leave nothing behind.
        Assert.Null(Unpack(Zip("PE Classic/", "PE Classic/Game/x.txt", "readme.txt", "Other/y.txt"), UpdatePlatformKind.Windows));
        Assert.Equal(["Game/x.txt"], UpdateInstall.FilesUnder(Staged));
    }

    [Fact]
    public void AZipNamingAFileOutsideTheGameIsRefused()
    {
        // The ".." takes the entry out of the top folder, so it is refused and nothing is written
        // to the temporary folder itself.
        Assert.Contains("outside the game", Unpack(Zip("PE Classic/../evil.txt"), UpdatePlatformKind.Windows));
        Assert.False(File.Exists(Path.Combine(_folder, "evil.txt")));
    }

    [Fact]
    public void ATarGzIsUnpackedBelowItsTopFolderAndABrokenOneSaysSo()
    {
        Assert.Null(Unpack(TarGz("PE Classic/Game/x.txt", "PE Classic/data/y.bin"), UpdatePlatformKind.Linux));
        Assert.Equal(["Game/x.txt", "data/y.bin"], UpdateInstall.FilesUnder(Staged));

        // A text file with a .tar.gz name makes tar fail, and its exit is reported in the error
        // text.
        File.WriteAllText(Path.Combine(_folder, "broken.tar.gz"), "not an archive");
        Assert.StartsWith("tar ended with ", Unpack(Path.Combine(_folder, "broken.tar.gz"), UpdatePlatformKind.Linux));
    }

    /// <summary>A release as the site publishes it, checked and swapped in as the launcher does once
    /// the manifest's signature holds.</summary>
    [Fact]
    public void APublishedReleaseIsCheckedUnpackedAndSwappedIn()
    {
        string install = Path.Combine(_folder, "install");
        UpdateInstallTests.Put(install, "PE Classic.x86_64", "launcher 1");
        UpdateInstallTests.Put(install, "Game/PE Classic.x86_64", "game 1");
        // The install starts with a launcher, a game program and a files list that names both.
        UpdateInstallTests.Put(install, "PE Classic.files", "/release 1.0.0 1\nPE Classic.x86_64\nGame/PE Classic.x86_64\n");
        string archive = TarGz("PE Classic/PE Classic.x86_64", "PE Classic/Game/PE Classic.x86_64", "PE Classic/PE Classic.files");
        byte[] bytes = File.ReadAllBytes(archive);
        // The manifest gives the SHA-256 in upper-case hex, but the download check below expects
        // it in lower case.
        byte[] manifest = Encoding.UTF8.GetBytes(UpdateManifestTests.Manifest("2.0.0", "r200",
            "\"file\": \"r.tar.gz\", \"size\": " + bytes.Length + ", \"sha256\": \"" + Convert.ToHexString(SHA256.HashData(bytes)) + "\""));
        using RSA key = RSA.Create(3072);
        // Verify takes only the public modulus and exponent, and checks a PKCS#1 v1.5 SHA-256
        // signature.
        RSAParameters open = key.ExportParameters(false);
        Assert.True(UpdateSignature.Verify(manifest, key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), open.Modulus!, open.Exponent!));

        UpdateManifest release = UpdateManifest.ParseSigned(Encoding.UTF8.GetString(manifest), out string problem);
        Assert.Null(problem);
        // A newer release is offered as optional to version 1.0.0 when the player does not join
        // the PE Classic server.
        Assert.Equal(UpdateOffer.Optional, release.OfferTo("1.0.0", joinsPeClassicServer: false));
        UpdateDownload download = release.For(UpdatePlatformKind.Linux);
        Assert.Equal((bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes))), (download.Size, download.Sha256));

        Assert.Null(Unpack(archive, UpdatePlatformKind.Linux, UpdateInstall.StagedFolder(install)));
        UpdateJournal journal = UpdateInstall.Swap(install, UpdateInstall.StagedFolder(install), "1.0.0", release.Version,
            UpdatePlatforms.ExecutableUnit(UpdatePlatformKind.Linux), Environment.ProcessId, byLauncher: true);
        // The launcher program is the last step of the swap journal.
        Assert.Equal("PE Classic.x86_64", journal.Steps[^1].Path);
        // The game program now holds the archive's text, its own archive path, so the new file is
        // in place.
        Assert.Equal("PE Classic/Game/PE Classic.x86_64", File.ReadAllText(UpdatePlatforms.GameProgram(install, UpdatePlatformKind.Linux)));
        Assert.True(UpdateInstall.Commit(install, journal));
    }

    private string Staged => Path.Combine(_folder, "staged");

    /// <summary>Unpacks as the launcher does, polling until it is done, and gives the error.</summary>
    private string? Unpack(string archive, UpdatePlatformKind platform, string? into = null)
    {
        UpdateUnpack unpack = new(archive, into ?? Staged, platform);
        // This waits with no time limit, so a hung unpack blocks the test.
        while (!unpack.Done)
            Thread.Sleep(50);
        unpack.Stop();
        return unpack.Error;
    }

    private string Zip(params string[] entries)
    {
        // Every call writes the same release.zip, so a test can use only one zip at a time.
        string archive = Path.Combine(_folder, "release.zip");
        using ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        foreach (string entry in entries)
        {
            using StreamWriter writer = new(zip.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return archive;
    }

    /// <summary>A tar.gz of files each holding its own path, made by the system's tar.</summary>
    private string TarGz(params string[] files)
    {
        string source = Path.Combine(_folder, "source");
        foreach (string file in files)
            UpdateInstallTests.Put(source, file, file);
        string archive = Path.Combine(_folder, "release.tar.gz");
        // Only the first file's top folder is archived, so every file passed in must share it.
        LauncherRun.Tool("tar", "-czf", archive, "-C", source, files[0].Split('/')[0]);
        return archive;
    }
}
