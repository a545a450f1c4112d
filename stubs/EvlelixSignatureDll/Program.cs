// Stands in for the signature plugin EvlelixSignatureDll, which can't be had: it computes the CRC and
// the signature over the segments of a flashware file, with only the members that BrareDex calls.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace EvlelixSignatureDll {
    public class Program {
        public enum EvlelixKryptoAddressType { ADDRESS32BIT, ADDRESS64BIT }

        string mLastError = string.Empty;

        public string GetLastError() {
            return mLastError;
        }

        public bool ComputeSecurityForASNKey(string inputFile, string format, string segmentInfo, string keyValue, string method, EvlelixKryptoAddressType addressType, ref string crc, ref string signature) {
            mLastError = string.Empty;
            // Names the step that is running, so that a failure says where it happened.
            string step = $"Reading flashware file '{inputFile}' as {format}";
            try {
                var blocks = ReadBlocks(inputFile, format);
                step = "Reading segment info";
                var data = ReadSegments(blocks, segmentInfo, addressType);
                step = $"Signing with method {method}";
                signature = Convert.ToHexString(Sign(data, keyValue, method));
                crc = Crc32.HashToUInt32(data).ToString("X8");
                return true;
            }
            catch (Exception ex) {
                mLastError = $"{step} failed: {ex.Message}";
                return false;
            }
        }

        #region Flashware formats
        // Each block is a run of bytes that the file places at one address.
        static List<(ulong Address, byte[] Bytes)> ReadBlocks(string inputFile, string format) {
            var lines = File.ReadLines(inputFile).Select(line => line.Trim()).Where(line => line.Length > 0);
            switch (format) {
                case "BINARY":
                    return new List<(ulong, byte[])> { (0, File.ReadAllBytes(inputFile)) };
                case "INTEL-HEX":
                    return ReadIntelHex(lines);
                case "MOTOROLA-S":
                    return ReadMotorolaS(lines);
                default:
                    throw new InvalidDataException("Unknown format.");
            }
        }

        static List<(ulong, byte[])> ReadIntelHex(IEnumerable<string> lines) {
            var blocks = new List<(ulong, byte[])>();
            ulong baseAddress = 0;
            foreach (var line in lines) {
                // The checksum makes all bytes of a record add up to 0.
                var record = DecodeRecord(line, ':', 1, 5, 0);
                switch (record[3]) {
                    case 0:
                        blocks.Add((baseAddress + (ulong)(record[1] << 8 | record[2]), record[4..^1]));
                        break;
                    case 1:
                        return blocks;
                    case 2:
                        baseAddress = (ulong)(record[4] << 8 | record[5]) << 4;
                        break;
                    case 4:
                        baseAddress = (ulong)(record[4] << 8 | record[5]) << 16;
                        break;
                }
            }
            return blocks;
        }

        static List<(ulong, byte[])> ReadMotorolaS(IEnumerable<string> lines) {
            var blocks = new List<(ulong, byte[])>();
            foreach (var line in lines) {
                // The checksum makes all bytes of a record add up to 0xFF.
                var record = DecodeRecord(line, 'S', 2, 1, 0xFF);
                // S1, S2 and S3 carry data behind an address of 2, 3 and 4 bytes; other types are skipped.
                int addressLength = line[1] - '0' + 1;
                if (addressLength < 2 || addressLength > 4)
                    continue;
                ulong address = 0;
                for (int i = 1; i <= addressLength; ++i)
                    address = address << 8 | record[i];
                blocks.Add((address, record[(1 + addressLength)..^1]));
            }
            return blocks;
        }

        // The first byte of a record counts the bytes behind it, less the overhead of its type.
        static byte[] DecodeRecord(string line, char mark, int hexStart, int overhead, int checksum) {
            var record = line.Length < hexStart || line[0] != mark ? Array.Empty<byte>() : Convert.FromHexString(line.Substring(hexStart));
            if (record.Length == 0 || record.Length != record[0] + overhead || (record.Sum(b => b) & 0xFF) != checksum)
                throw new InvalidDataException($"Malformed record '{line}'.");
            return record;
        }
        #endregion

        static byte[] ReadSegments(List<(ulong Address, byte[] Bytes)> blocks, string segmentInfo, EvlelixKryptoAddressType addressType) {
            var data = new MemoryStream();
            foreach (var segment in JsonDocument.Parse(segmentInfo).RootElement.EnumerateArray()) {
                ulong start = Convert.ToUInt64(segment.GetProperty("start").GetString(), 16);
                ulong length = Convert.ToUInt64(segment.GetProperty("length").GetString(), 16);
                if (addressType == EvlelixKryptoAddressType.ADDRESS32BIT && (UInt128)start + length > 0x100000000)
                    throw new InvalidDataException($"Segment at 0x{start:X} reaches past the 32-bit address range.");
                // Addresses that the file doesn't fill read as erased flash.
                var bytes = new byte[length];
                Array.Fill(bytes, (byte)0xFF);
                foreach (var (address, content) in blocks) {
                    ulong from = Math.Max(address, start);
                    ulong to = Math.Min(address + (ulong)content.Length, start + length);
                    if (from < to)
                        Array.Copy(content, (long)(from - address), bytes, (long)(from - start), (long)(to - from));
                }
                data.Write(bytes);
            }
            return data.ToArray();
        }

        static byte[] Sign(byte[] data, string keyValue, string method) {
            switch (method) {
                case "C":
                    return HMACSHA256.HashData(ReadAsnKey(Convert.FromHexString(keyValue)), data);
                case "CCC":
                    using (var rsa = RSA.Create()) {
                        rsa.ImportRSAPrivateKey(Convert.FromHexString(keyValue), out _);
                        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                case "EDDSA":
                    var signer = new Ed25519Signer();
                    signer.Init(true, (Ed25519PrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(keyValue)));
                    signer.BlockUpdate(data, 0, data.Length);
                    return signer.GenerateSignature();
                default:
                    throw new InvalidDataException("Unknown method.");
            }
        }

        // An HMAC key in ASN notation: constructed elements wrap the primitive one that holds the key bytes.
        static byte[] ReadAsnKey(byte[] encoded) {
            var reader = new AsnReader(encoded, AsnEncodingRules.BER);
            while (reader.PeekTag().IsConstructed)
                reader = reader.ReadSequence(reader.PeekTag());
            return reader.ReadOctetString(reader.PeekTag());
        }
    }
}
