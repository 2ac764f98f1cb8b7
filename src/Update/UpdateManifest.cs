/*
 * Reads a release manifest from JSON into a version, a folder name and per-platform downloads, and
 * checks release signatures with RSA over SHA-256. Parse turns every kind of bad input into an
 * InvalidDataException. ParseSigned turns that exception into a manifest flagged as needing a
 * newer launcher, so callers get an object either way. OfferTo compares the manifest's version
 * with an installed one through UpdateVersion, and For picks the download for a platform. The
 * signature check rebuilds the expected padded block from the data's digest and compares it with
 * the block the public key recovers from the signature.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace PEClassic.Update
{
    // What a release manifest names: a version, the folder that version unpacks
    // into, and one build per platform.
    public sealed class UpdateManifest
    {
        public string Version = string.Empty;
        public string Folder = string.Empty;
        public UpdateDownload Windows, Linux, Mac;
        public bool NeedsNewerLauncher;

        public static UpdateManifest Parse(string json)
        {
            JObject root;
            // Any parse failure becomes an InvalidDataException, so the single catch in
            // ParseSigned covers it.
            try { root = JObject.Parse(json); }
            catch (Exception e) when (!(e is InvalidDataException))
            { throw new InvalidDataException("the manifest is not JSON: " + e.Message); }
            // The casts in Read throw these kinds when a field holds another JSON type, for
            // example an object where `version` should be a string; such values are reported as
            // bad data rather than passed up unchanged.
            try { return Read(root); }
            catch (Exception e) when (e is ArgumentException || e is InvalidCastException || e is FormatException || e is OverflowException)
            { throw new InvalidDataException("the manifest holds a value of another kind: " + e.Message); }
        }

        // The parsed manifest, or, when it cannot be read, the reason in `problem`
        // and a manifest that asks for a newer launcher.
        public static UpdateManifest ParseSigned(string json, out string problem)
        {
            problem = null;
            try { return Parse(json); }
            catch (InvalidDataException e) { problem = e.Message; return new UpdateManifest { NeedsNewerLauncher = true }; }
        }

        private static UpdateManifest Read(JObject root)
        {
            // Version and folder are read before the format check, so they are set even on a
            // manifest that is returned early.
            UpdateManifest m = new UpdateManifest
            {
                Version = (string)root["version"] ?? string.Empty,
                Folder = (string)root["folder"] ?? string.Empty
            };

            // A newer format's version numbers may not even mean what this reader
            // thinks: refuse to reason about the release at all.
            if ((int?)root["format"] > 1) { m.NeedsNewerLauncher = true; return m; }

            // The folder must be one plain name. An empty folder, any slash or backslash, or `..`
            // anywhere in it (even inside `a..b`) is refused, as is a version that does not parse.
            if (!UpdateVersion.TryParse(m.Version, out _) || m.Folder.Length == 0
                || m.Folder.Contains("/") || m.Folder.Contains("\\") || m.Folder.Contains(".."))
                throw new InvalidDataException("the manifest names no version or no folder of its own");

            // A `downloads` that is missing or not an object gives null, and the `?.` in Download
            // then yields null for every platform.
            JObject downloads = root["downloads"] as JObject;
            m.Windows = Download(downloads, "windows");
            m.Linux = Download(downloads, "linux");
            m.Mac = Download(downloads, "mac");
            return m;
        }

        private static UpdateDownload Download(JObject downloads, string platform)
        {
            JObject d = downloads?[platform] as JObject;
            if (d == null) return null;   // no build for that platform
            UpdateDownload download = new UpdateDownload
            {
                File = (string)d["file"] ?? string.Empty,
                Size = (long?)d["size"] ?? 0,
                Sha256 = ((string)d["sha256"] ?? string.Empty).ToLowerInvariant()
            };
            // The file must be a bare name, the size positive, and the hash exactly 64 characters
            // after lowering, which is the length of a SHA-256 digest written in hex.
            if (download.File.Length == 0 || download.File.IndexOfAny(new[] { '/', '\\' }) >= 0
                || download.File == ".." || download.Size <= 0 || download.Sha256.Length != 64)
                throw new InvalidDataException("the manifest's " + platform + " download names no file, size or SHA-256");
            return download;
        }

        public UpdateDownload For(UpdatePlatformKind platform)
        {
            // Any value other than Windows or Linux falls to Mac.
            switch (platform)
            {
                case UpdatePlatformKind.Windows: return Windows;
                case UpdatePlatformKind.Linux: return Linux;
                default: return Mac;
            }
        }

        // What offering this release means under `version`, and to whom.
        public UpdateOffer OfferTo(string version, bool joinsPeClassicServer)
        {
            UpdateVersion ours, theirs;
            // There is no offer when either version fails to parse or when the manifest's version
            // is not strictly newer. For example, manifest 1.4.1 against installed 1.4.1-3
            // compares greater and is offered, while 1.4.1 against 1.4.1 is not.
            if (!UpdateVersion.TryParse(Version, out ours) || !UpdateVersion.TryParse(version, out theirs)
                || ours.CompareTo(theirs) <= 0)
                return UpdateOffer.None;
            // Joining that kind of server makes the update required; otherwise it is only offered.
            return joinsPeClassicServer ? UpdateOffer.Required : UpdateOffer.Optional;
        }
    }

    public sealed class UpdateDownload
    {
        public string File = string.Empty;
        public long Size;
        public string Sha256 = string.Empty;
    }

    public static class UpdateKey
    {
        /// <summary>
        /// Read as an unsigned big-endian number, the same way Unsigned reads the modulus.
        /// </summary>
        public static readonly byte[] Exponent = { 1, 0, 1 };
    }

    // RSA PKCS#1 v1.5 signatures over SHA-256, checked against the updater's own
    // public key.
    public static class UpdateSignature
    {
        /// <summary>
        /// Placed in the expected block just before the digest. Its length, together with the
        /// 32-byte digest and at least 11 bytes of header and padding, sets the smallest key Verify
        /// accepts.
        /// </summary>
        private static readonly byte[] Sha256DigestInfo =
            { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        public static bool VerifyFile(byte[] data, byte[] signatureFile)
        {
            try
            {
                // The signature file holds base64 text. Surrounding whitespace such as a final
                // newline is trimmed, and text that is not base64 yields false instead of an
                // exception.
                string text = System.Text.Encoding.ASCII.GetString(signatureFile).Trim();
                return Verify(data, Convert.FromBase64String(text));
            }
            catch (FormatException) { return false; }
        }

        public static bool Verify(byte[] data, byte[] signature)
        {
            // Checks against the built-in public modulus together with UpdateKey.Exponent.
            return Verify(data, signature, Convert.FromBase64String(
                "v6d/c3YtNtQEsK1V00A1c9MIkYsjRLiXRJ58ydDQnb4SEgO79kN/ocrYVeupmfkpz6s92XbkxPc0spS67G4XnPb9L2jl7XpYtd+VGJXLfCnwh3CJtT9lLCqw6F19SQAY6qLhLOpJdS75hVsRuKIFsJMeH2y6lNsqMz2WEG9QpryZ6A6/7vexjbliyMGCrC/+SBfZ2zTRpiRU7t4wbnGGstcMm8SOb5eUuZaHywsj32SZRudOVDYn36Clu07rswkKogeTv409zX7OfWlZbRXwXqwMe5SHoe6K7v2QFWZoZrteazt6YfvDUaT1jLFLqoT0a5IiGDK4eF4ubKtnhAJeQGdwKpWGr//V6+Zk/s/WYkSVyvoopdrbd3fOVzdhyt1qx8mU6iVh8f3Y3S48uvibQABNjZBq2dpuSkB0h0ayh97rO4LqEoyIIZl8C9VDYgQh47NyIDxbsCbnYt+L+Qryn1PPWFoCZn/PsBa9DIMpFFjBUxm2gzVuIjhWd6EUhUll"),
                UpdateKey.Exponent);
        }

        public static bool Verify(byte[] data, byte[] signature, byte[] modulus, byte[] exponent)
        {
            // An RSA key's size is its modulus's without any leading zero bytes.
            int bytes = modulus.Length;
            while (bytes > 0 && modulus[modulus.Length - bytes] == 0) bytes--;
            // The signature must be exactly as long as the key without its leading zeros, and the
            // key must be large enough to hold the whole padded block; otherwise the result is
            // false.
            if (signature == null || signature.Length != bytes
                || bytes < UpdateSignature.Sha256DigestInfo.Length + 32 + 11) return false;

            System.Numerics.BigInteger n = Unsigned(modulus), sig = Unsigned(signature);
            // A signature value that is not below the modulus cannot come from valid signing, so
            // it is refused before exponentiation.
            if (sig >= n) return false;
            // The recovered value is written back big-endian at the key's length, with leading
            // zeros for small values, so it lines up byte for byte with the expected block.
            byte[] opened = BigEndian(System.Numerics.BigInteger.ModPow(sig, Unsigned(exponent), n), bytes);
            byte[] wanted = Padded(Digest(data), bytes);
            int difference = 0;
            // Every byte is compared and the differences are OR-ed together, so the time taken
            // does not depend on where the first mismatch lies.
            for (int i = 0; i < bytes; i++) difference |= opened[i] ^ wanted[i];
            return difference == 0;
        }

        private static byte[] Digest(byte[] data)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(data);
        }

        private static byte[] Padded(byte[] digest, int length)
        {
            // With a length of 256 and a tail t, bytes 2 through 254 - t are FF, byte 255 - t is
            // zero, the prefix starts at 256 - t, and the digest fills the last 32 bytes.
            byte[] block = new byte[length];
            int tail = UpdateSignature.Sha256DigestInfo.Length + digest.Length;
            block[0] = 0x00; block[1] = 0x01;
            for (int i = 2; i < length - tail - 1; i++) block[i] = 0xFF;
            block[length - tail - 1] = 0x00;
            Buffer.BlockCopy(UpdateSignature.Sha256DigestInfo, 0, block, length - tail,
                UpdateSignature.Sha256DigestInfo.Length);
            Buffer.BlockCopy(digest, 0, block, length - digest.Length, digest.Length);
            return block;
        }

        private static System.Numerics.BigInteger Unsigned(byte[] bigEndian)
        {
            // The extra zero byte at the end of the little-endian copy keeps a set top bit from
            // making the number negative.
            byte[] little = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++) little[i] = bigEndian[bigEndian.Length - 1 - i];
            return new System.Numerics.BigInteger(little);
        }

        private static byte[] BigEndian(System.Numerics.BigInteger value, int length)
        {
            // ToByteArray is little-endian and may carry an extra sign byte. Copying at most
            // `length` bytes from the low end drops that byte for any value that fits the key.
            byte[] little = value.ToByteArray();
            byte[] bytes = new byte[length];
            for (int i = 0; i < length && i < little.Length; i++) bytes[length - 1 - i] = little[i];
            return bytes;
        }
    }

    // "1.4.1" and "1.4.1-3": digits, a prerelease suffix, and a comparison with both.
    public readonly struct UpdateVersion : IComparable<UpdateVersion>
    {
        public readonly int Major, Minor, Patch;
        public readonly string Suffix;

        public UpdateVersion(int major, int minor, int patch, string suffix = "")
        {
            Major = major; Minor = minor; Patch = patch;
            Suffix = suffix ?? string.Empty;
        }

        public static bool TryParse(string text, out UpdateVersion version)
        {
            version = default(UpdateVersion);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Only the first dash splits the text, so `1.4.1-rc-2` has the suffix `rc-2`.
            int dash = t.IndexOf('-');
            string digits = dash < 0 ? t : t.Substring(0, dash);
            string suffix = dash < 0 ? string.Empty : t.Substring(dash + 1);
            string[] parts = digits.Split('.');
            int major, minor, patch;
            if (parts.Length != 3 || !Number(parts[0], out major) || !Number(parts[1], out minor)
                || !Number(parts[2], out patch)) return false;
            version = new UpdateVersion(major, minor, patch, suffix);
            return true;
        }

        private static bool Number(string part, out int value)
        { return int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value); }

        public int CompareTo(UpdateVersion other)
        {
            // Major, minor and patch are compared in that order. A suffix only matters when
            // exactly one side has one, and the suffix text itself is not compared.
            int c = Major.CompareTo(other.Major);
            if (c == 0) c = Minor.CompareTo(other.Minor);
            if (c == 0) c = Patch.CompareTo(other.Patch);
            // Release outranks prerelease: 1.4.1 is no older than 1.4.1-3.
            if (c == 0 && Suffix.Length != other.Suffix.Length && (Suffix.Length == 0 || other.Suffix.Length == 0))
                c = Suffix.Length == 0 ? 1 : -1;
            return c;
        }

        /// <summary>
        /// The dash is added only when there is a suffix, so a parsed `1.4.1-3` prints as read,
        /// except that surrounding spaces and leading zeros in the numbers are gone.
        /// </summary>
        public override string ToString()
        { return Major + "." + Minor + "." + Patch + (Suffix.Length > 0 ? "-" + Suffix : string.Empty); }
    }
}
