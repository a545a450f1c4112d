/*
 * Runs BrareDex.dll end to end in a child process and checks its printed CRC and signature, its
 * exit codes and its error messages. The constructor writes flash.bin into a temp folder, and
 * Segments picks out exactly the nine bytes of Data at 0x11000, so most expected values are
 * computed over Data alone. Run uses that folder as the working directory, so bare file names
 * resolve there. Sign wraps Run for the signing tests, and Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace BrareDex.Tests {
    // Each test writes its files into a temp folder and runs BrareDex.dll there, in a fresh process
    // each time, since Program keeps its options in static fields.
    public class ProgramTests : IDisposable {
        /// <summary>
        /// The HMAC test expects only the last 16 bytes of this encoded value to be used as the
        /// key.
        /// </summary>
        const string HmacKey = "FF5912D31000112233445566778899aabbccddeeff";
        const string Segments = "[{\"start\":\"0x11000\",\"length\":\"0x9\"}]";
        static readonly byte[] Data = Encoding.ASCII.GetBytes("123456789");
        readonly string mFolder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests() {
            // A BINARY file's offsets are its addresses, so the data stands behind 0x11000 bytes.
            File.WriteAllBytes(Path.Combine(mFolder, "flash.bin"), new byte[0x11000].Concat(Data).ToArray());
        }

        public void Dispose() {
            Directory.Delete(mFolder, true);
        }

        // A negative exit code N is seen as 256 + N.
        (int ExitCode, string Output) Run(params string[] args) {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = mFolder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BrareDex.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Stderr is read asynchronously while stdout is read to its end, so a child that fills
            // one pipe can't block on the other.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        byte[] Sign(params string[] args) {
            // Every signing run needs the segment info and the input file; the signature is the
            // hex text after "SIG: ".
            var (exitCode, output) = Run(args.Concat(new[] { "/segmentInfo", Segments, "flash.bin" }).ToArray());
            Assert.Equal(0, exitCode);
            return Convert.FromHexString(output.Split("SIG: ")[1].Trim());
        }

        [Fact]
        public void HelpPrintsUsage() {
            var (exitCode, output) = Run("/?");
            Assert.Equal(1, exitCode);
            Assert.StartsWith("Usage:", output);
        }

        [Theory]
        [InlineData("BINARY", "flash.bin", null)]
        [InlineData("INTEL-HEX", "flash.hex", ":020000040001F9\n:091000003132333435363738390A\n:00000001FF\n")]
        [InlineData("MOTOROLA-S", "flash.s19", "S0030000FC\nS30E0001100031323334353637383903\nS70500000000FA\n")]
        public void PrintsCrcWithoutSignatureForEachFormat(string format, string file, string content) {
            // The Intel HEX type 04 record sets the upper address to 0x0001, so its data record at
            // 0x1000 lands at 0x11000, and the S3 record carries the full address 0x00011000.
            // Without /class no SIG line is expected, and CBF43926 is the standard CRC-32 check
            // value of "123456789".
            if (content != null)
                File.WriteAllText(Path.Combine(mFolder, file), content);
            var (exitCode, output) = Run("/format", format, "/segmentInfo", Segments, file);
            Assert.Equal(0, exitCode);
            Assert.Equal("CRC: CBF43926", output.Trim());
        }

        [Fact]
        public void SignsWithHmacKey() {
            Assert.Equal(HMACSHA256.HashData(Convert.FromHexString("00112233445566778899aabbccddeeff"), Data), Sign("/class", "C", "/key", HmacKey));
        }

        [Fact]
        public void SignsWithRsaKey() {
            using var rsa = RSA.Create(2048);
            // RSA keys are random here, so the signature is verified with the same key pair rather
            // than compared to fixed bytes.
            var signature = Sign("/class", "CCC", "/key", Convert.ToHexString(rsa.ExportRSAPrivateKey()));
            Assert.True(rsa.VerifyData(Data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void SignsWithEdDsaKey() {
            var key = new Ed25519PrivateKeyParameters(new SecureRandom());
            // The key is passed as base64 of its PKCS#8 PrivateKeyInfo encoding.
            var signature = Sign("/class", "CCCv2", "/key", Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetEncoded()));
            var verifier = new Ed25519Signer();
            verifier.Init(false, key.GeneratePublicKey());
            verifier.BlockUpdate(Data, 0, Data.Length);
            Assert.True(verifier.VerifySignature(signature));
        }

        [Fact]
        public void LooksUpKeyByNameInKeysIni() {
            // An empty entry stands before the keys, and the EdDSA key's base64 ends in '=' padding.
            var edDsaKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(new Ed25519PrivateKeyParameters(new SecureRandom())).GetEncoded());
            File.WriteAllText(Path.Combine(mFolder, "keys.ini"), $"[HMAC-Keys]\r\nEmpty=\r\nFirst=\"FF5912D310FFEEDDCCBBAA99887766554433221100\"\r\nSecond=\"{HmacKey}\"\r\n[EdDSA-Keys]\r\nFirst=\"{edDsaKey}\"\r\n");
            // "First" in the HMAC section holds a different key, so equal signatures show that the
            // named entry was picked. "First" also names the EdDSA key, so the section is expected
            // to follow from /class. The comparisons hold across separate runs because HMAC and
            // Ed25519 give the same output for the same key and data.
            Assert.Equal(Sign("/class", "C", "/key", HmacKey), Sign("/class", "C", "/ini", "keys.ini", "/keyName", "Second"));
            Assert.Equal(Sign("/class", "CCCv2", "/key", edDsaKey), Sign("/class", "CCCv2", "/ini", "keys.ini", "/keyName", "First"));
            var (exitCode, output) = Run("/class", "C", "/ini", "keys.ini", "/keyName", "Third", "/segmentInfo", Segments, "flash.bin");
            Assert.Equal(256 - 10, exitCode);
            Assert.Contains("contains no value for key with name 'Third'", output);
        }

        [Fact]
        public void ReportsMissingInputsAndUnusableKey() {
            var (exitCode, output) = Run("/class", "C", "/key", HmacKey, "flash.bin");
            Assert.Equal(256 - 5, exitCode);
            Assert.Contains("No segment info specified", output);
            // A missing input file is expected to exit with -7.
            Assert.Equal(256 - 7, Run("/segmentInfo", Segments, "missing.bin").ExitCode);
            (exitCode, output) = Run("/class", "C", "/key", "FF59", "/segmentInfo", Segments, "flash.bin");
            // A key that can't be read fails inside signing, so the message names that step.
            Assert.Equal(256 - 15, exitCode);
            Assert.Contains("Signing with method C failed", output);
        }

        [Fact]
        public void JoinsSegmentsInOrderAndFillsGapsWithErasedFlash() {
            // "6789", then 0xFF past the data, then "12345".
            var (exitCode, output) = Run("/segmentInfo", "[{\"start\":\"0x11005\",\"length\":\"0x5\"},{\"start\":\"0x11000\",\"length\":\"0x5\"}]", "flash.bin");
            Assert.Equal(0, exitCode);
            // The first segment covers 0x11005 to 0x11009, while the file's last byte is at
            // 0x11008, so one 0xFF follows "6789". List order, not address order, sets the CRC
            // input.
            Assert.Equal("CRC: 4EF7F996", output.Trim());
        }

        [Fact]
        public void KeepsSegmentsInThe32BitRangeUnlessIs64Bit() {
            const string pastRange = "[{\"start\":\"0xFFFFFFFF\",\"length\":\"0x2\"}]";
            // 0xFFFFFFFF plus 2 is 0x100000001, past the 32-bit range.
            var (exitCode, output) = Run("/segmentInfo", pastRange, "flash.bin");
            Assert.Equal(256 - 15, exitCode);
            Assert.Contains("32-bit address range", output);
            // With /is64Bit both bytes lie past the file and read as erased flash.
            Assert.Equal("CRC: FFFF0000", Run("/is64Bit", "/segmentInfo", pastRange, "flash.bin").Output.Trim());
        }

        [Fact]
        public void RejectsRecordWithWrongChecksum() {
            // This is the valid data record from the format test with its checksum raised from 0A
            // to 0B, so its bytes no longer sum to 0 modulo 256.
            File.WriteAllText(Path.Combine(mFolder, "flash.hex"), ":091000003132333435363738390B\n");
            var (exitCode, output) = Run("/format", "INTEL-HEX", "/segmentInfo", Segments, "flash.hex");
            Assert.Equal(256 - 15, exitCode);
            Assert.Contains("Malformed record", output);
        }
    }
}
