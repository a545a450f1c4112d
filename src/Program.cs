/*
 * Command-line front end that reads switches into static fields, picks a signing method and key,
 * and passes a flashware file plus segment info to an external signature plugin. It then prints
 * the CRC and the optional signature that the plugin returns. Main calls ParseCommandLine first,
 * which only fills the static fields. CallPlugin then reads those fields, can pull the key from an
 * INI section through GetKeyValue and GetSectionData, and invokes the plugin. Each failing step
 * returns a nonzero int and leaves a message in mLastError, which Main prints before exiting with
 * that code.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using EvlelixKryptoInterface = EvlelixSignatureDll.Program;
using EvlelixKryptoAddressType = EvlelixSignatureDll.Program.EvlelixKryptoAddressType;

namespace Evlelix.SecurityConsoleApp {
    class Program {
        #region Constants
        /// <summary>
        /// Used together with DEFAULT_METHOD only when no /class is given; in that case CallPlugin
        /// ignores any /key, /ini or /keyName switch.
        /// </summary>
        const string DEFAULT_KEY = "FF5912D31000112233445566778899aabbccddeeff";
        const string DEFAULT_METHOD = "C";
        /// <summary>
        /// Printed to standard output by Main after any parse failure or help request, and also
        /// stored as mLastError when CallPlugin cannot look up a key from the INI file.
        /// </summary>
        const string Usage = @"Usage:

BrareDex.exe
  [/format MOTOROLA-S|INTEL-HEX|BINARY]
  [/class C|CCC|CCCv2]
  [/key <KeyValue in ASN/HIS notation for class C and CCC|KeyValue in PKCS8 format for class CCCv2>]
  [/ini <PathToKeys.ini>]
  [/keyName <SymbolicKeyName>]
  [/is64Bit]
  </segmentInfo <segmentInfoString|PathToSegmentInfoFile>>
  <pathToFlashware>";
        #endregion

        #region Private members
        /// <summary>
        /// Shared error channel: the failing step writes its message here, and Main prints it to
        /// standard error when it is not blank. CallPlugin overwrites it with the plugin's own last
        /// error after the plugin call, whether that call succeeded or not.
        /// </summary>
        static string mLastError = string.Empty;
        /// <summary>
        /// Stays BINARY unless /format names MOTOROLA-S or INTEL-HEX; any other value is consumed
        /// without changing it.
        /// </summary>
        static string mFormat = "BINARY";
        /// <summary>
        /// Empty means no security class was requested, which makes CallPlugin fall back to the
        /// defaults and makes Main leave out the SIG line.
        /// </summary>
        static string mSecClass = string.Empty;
        static string mKeysIniFile = string.Empty;
        static string mSymbolicKeyName = string.Empty;
        /// <summary>
        /// Filled either directly by /key or later by GetKeyValue through its out parameter when
        /// the key comes from the INI file.
        /// </summary>
        static string mKeyValue = string.Empty;
        static string mSegmentInfoString = string.Empty;
        static string mInputFile = string.Empty;
        static EvlelixKryptoAddressType mAddressType = EvlelixKryptoAddressType.ADDRESS32BIT;
        #endregion

        /// <summary>
        /// Exit codes are 1 for help or too few arguments, -2 to -10 for parse and key-lookup
        /// failures, -15 for a plugin failure or any exception, and 0 on success.
        /// </summary>
        static int Main(string[] args) {
            int result = ParseCommandLine(args);
            if (result != 0) {
                if (!string.IsNullOrWhiteSpace(mLastError))
                    Console.Error.WriteLine(mLastError);

                Console.Write(Usage);

                return result;
            }
            try {
                result = CallPlugin(out var crc, out var signature);
                if (result == 0) {
                    Console.WriteLine("CRC: {0}", crc);
                    // A signature is shown only when a security class was chosen, so a run with
                    // the defaults prints only the CRC, even if the plugin returned a signature.
                    if (!string.IsNullOrWhiteSpace(signature) && !string.IsNullOrWhiteSpace(mSecClass))
                        Console.WriteLine("SIG: {0}", signature);
                    return result;
                }

                if (!string.IsNullOrWhiteSpace(mLastError))
                    Console.Error.WriteLine(mLastError);

            }
            catch(Exception ex) {
                // Exceptions from the plugin or from the file checks share the plugin-failure code
                // -15, and their message goes to standard output rather than standard error.
                result = -15;
                Console.WriteLine("Plugin threw an exeption: {0}.", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Turns the command-line class name into the method name the plugin expects; only CCCv2
        /// changes, becoming EDDSA, while C and CCC pass through as they are.
        /// </summary>
        static string MapMethodString(string method) {
            if (method == "CCCv2")
                return "EDDSA";

            return method;
        }

        // Return parameters are by reference, because this allows to return error codes and result in one call.
        static int CallPlugin(out string crc, out string signature) {
            crc = string.Empty;
            signature = string.Empty;
            string method = DEFAULT_METHOD;
            string keyValue = DEFAULT_KEY;

            // Keys can be either specified directly on the commandline (with /key)
            // or, if key name is given, this is used to look up a keyValue in the keys.ini.
            if(!string.IsNullOrWhiteSpace(mSecClass)) {
                method = MapMethodString(mSecClass);
                // A /key value always takes precedence. The INI file is read only when it is
                // empty, and then /ini and /keyName must both be present and the file must exist.
                if (string.IsNullOrWhiteSpace(mKeyValue)) {
                    if (string.IsNullOrWhiteSpace(mKeysIniFile)) {
                        mLastError = Usage;
                        return -2;
                    }
                    if (string.IsNullOrWhiteSpace(mSymbolicKeyName)) {
                        mLastError = Usage;
                        return -3;
                    }
                    if (!File.Exists(mKeysIniFile)) {
                        mLastError = Usage;
                        return -8;
                    }
                    // Writes straight into the static mKeyValue, so the following assignment to
                    // keyValue picks up the value read from the INI file.
                    var result = GetKeyValue(out mKeyValue, mSecClass);
                    if (result != 0)
                        return result;
                }
                keyValue = mKeyValue;
            }

            // Key resolution runs before these checks, so when both the key details and the
            // segment info are missing, the key error (-2, -3 or -8) is reported first.
            if (string.IsNullOrWhiteSpace(mSegmentInfoString)) {
                mLastError = "No segment info specified";
                return -5;
            }
            if (string.IsNullOrWhiteSpace(mInputFile)) {
                mLastError = "No flashware file specified";
                return -6;
            }
            if (!File.Exists(mInputFile)) {
                mLastError = $"Flashware file '{mInputFile}' does not exist.";
                return -7;
            }
            var plugin = new EvlelixKryptoInterface();
            // crc and signature are passed by ref so the plugin can fill them; they start empty in
            // case it does not.
            var callResult = plugin.ComputeSecurityForASNKey(mInputFile, mFormat, mSegmentInfoString, keyValue, method, mAddressType, ref crc, ref signature);
            // Copied on every call, so after a successful call mLastError holds whatever the
            // plugin reports, which Main ignores on success.
            mLastError = plugin.GetLastError();
            if (!callResult)
                return -15;

            return 0;
        }

        /// <summary>
        /// Walks the arguments with a manual index so that each switch can consume the value after
        /// it. Returns 0 to go on, 1 for help, or a negative code with mLastError set when /ini,
        /// /keyName, /key or /segmentInfo has nothing after it. Fewer than three arguments returns
        /// 1 at once, so at least /segmentInfo, its value and the flashware path are needed.
        /// </summary>
        static int ParseCommandLine(string[] args) {
            int i = 0;
            if (args.GetLength(0) < 3)
                return 1;
            while (i < args.GetLength(0)) {
                string arg = args[i];
                switch (arg) {
                    case "/?":
                    case "/help":
                    case "/h":
                    case "-?":
                    case "-help":
                    case "-h":
                        return 1;
                    // Switch names are matched case-sensitively, unlike the /format and /class
                    // values, which are upper-cased before they are compared.
                    case "/is64Bit":
                        mAddressType = EvlelixSignatureDll.Program.EvlelixKryptoAddressType.ADDRESS64BIT;
                        ++i;
                        break;
                    case "/f":
                    case "/format":
                        ++i;
                        // Unlike /ini, /keyName and /key, a trailing /format with no value is not
                        // an error; it is simply ignored.
                        if (args.GetLength(0) > i) {
                            arg = args[i].ToUpper();
                            switch(arg) {
                                case "MOTOROLA-S":
                                    mFormat = "MOTOROLA-S";
                                    break;
                                case "INTEL-HEX":
                                    mFormat = "INTEL-HEX";
                                    break;
                                default:
                                    break;
                            }
                            ++i;
                        }
                        break;
                    case "/c":
                    case "/class":
                        ++i;
                        if (args.GetLength(0) > i) {
                            arg = args[i].ToUpper();
                            switch (arg) {
                                case "C":
                                    mSecClass = "C";
                                    break;
                                case "CCC":
                                    mSecClass = "CCC";
                                    break;
                                // The value was upper-cased, so CCCv2 arrives as CCCV2 and is
                                // stored back in the mixed-case form that MapMethodString and
                                // GetKeyValue compare against.
                                case "CCCV2":
                                    mSecClass = "CCCv2";
                                    break;
                                default:
                                    break;
                            }
                            ++i;
                        }
                        break;
                    case "/i":
                    case "/ini":
                        ++i;
                        if (args.GetLength(0) > i) {
                            mKeysIniFile = args[i];
                            ++i;
                            // Convert relative path to absolute path, will not fail if the file does not exist.
                            mKeysIniFile = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), mKeysIniFile));
                        }
                        else {
                            mLastError = "No keys file specified.";
                            return -2;
                        }
                        break;
                    case "/n":
                    case "/keyName":
                        ++i;
                        if (args.GetLength(0) > i) {
                            mSymbolicKeyName = args[i];
                            ++i;
                        }
                        else {
                            mLastError = "No symbolic key name specified.";
                            return -3;
                        }
                        break;
                    case "/k":
                    case "/key":
                        ++i;
                        if (args.GetLength(0) > i) {
                            mKeyValue = args[i];
                            ++i;
                        }
                        else {
                            mLastError = "No key value specified.";
                            return -4;
                        }
                        break;
                    case "/s":
                    case "/segmentInfo":
                        ++i;
                        if (args.GetLength(0) > i) {
                            try {
                                // Check if argument is a file name
                                if (File.Exists(
                                    Path.GetFullPath(
                                        Path.Combine(Directory.GetCurrentDirectory(), args[i])))) {

                                    // if yes, read the file and store content in segmentInfo
                                    var reader = new StreamReader(args[i]);
                                    // The whole file content becomes the segment info string; when
                                    // no file exists at that path, the argument itself is taken as
                                    // the segment info.
                                    mSegmentInfoString = reader.ReadToEnd();
                                    reader.Close();
                                }
                                else {
                                    // If no, just assume value as is.
                                    mSegmentInfoString = args[i];
                                }
                            }
                            catch (System.ArgumentException) {
                                // Catch exception if we get invalid chars for filepath (e.g. if we are getting \n or \r in the json as a result of unquoted /s "<segmentInfoString|pathToSegmentInfoFile'>"
                                mSegmentInfoString = args[i];
                            }
                            ++i;
                        }
                        else {
                            mLastError = "No segment info specified.";
                            return -5;
                        }
                        break;
                    default:
                        // An unknown switch is skipped together with one following argument if
                        // that argument does not start with a slash, so a value meant for an
                        // unknown option is not taken as the flashware path.
                        if (args[i].StartsWith("/")) {
                            ++i;
                            if (args.GetLength(0) > i && !args[i].StartsWith("/"))
                                ++i;
                        }
                        else {
                            // Only the first bare argument becomes the flashware path, resolved
                            // against the current directory; later bare arguments are ignored.
                            if (string.IsNullOrWhiteSpace(mInputFile))
                                mInputFile = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), args[i]));
                            ++i;
                        }
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Looks up mSymbolicKeyName in the INI section for the security class: HMAC-Keys for C,
        /// RSA-Keys for CCC, EdDSA-Keys for CCCv2. Returns 0 with the key, -9 for an unknown class,
        /// or -10 when the section or the entry is missing or empty.
        /// </summary>
        static int GetKeyValue(out string keyValue, string securityClass) {
            keyValue = string.Empty;
            string keyType;
            switch(securityClass) {
                case "C":
                    keyType = "HMAC-Keys";
                    break;
                case "CCC":
                    keyType = "RSA-Keys";
                    break;
                case "CCCv2":
                    keyType = "EdDSA-Keys";
                    break;
                default:
                    mLastError = $"Unknown security class {securityClass ?? "null"}";
                    return -9;
            }
            var allKeyValues = GetSectionData(mKeysIniFile, keyType);
            if (allKeyValues == null) {
                mLastError = $"File '{mKeysIniFile}' contains no value for key with name '{mSymbolicKeyName}' in section '{keyType}'.";
                return -10;
            }
            // Each section entry is "name=value", split at the first '=' (base64 values end in '=');
            // entries without '=' are dropped, and the value has its first and last character
            // removed, so a value must be wrapped in one character on each side (e.g. quotes); a
            // shorter value counts as empty. The first entry whose name matches the symbolic key
            // name exactly (case-sensitive) wins.
            var keyInfo = allKeyValues.Split('\0').Select(keyEntry => keyEntry.Split('=', 2)).Where(values => values.Length == 2).Select(values => new SecurityKeyInfo(values[0], values[1].Length < 2 ? string.Empty : values[1].Substring(1, values[1].Length - 2), keyType)).ToList().Find(info => info.KeyName == mSymbolicKeyName);
            // A name with no match leaves keyValue empty and falls into the same -10 error as an
            // entry that is found but empty.
            if (keyInfo != null)
                keyValue = keyInfo.KeyValue;

            if(string.IsNullOrWhiteSpace(keyValue)) {
                mLastError = $"File '{mKeysIniFile}' contains no value for key with name '{mSymbolicKeyName}' in section '{keyType}'.";
                return -10;
            }
            return 0;
        }

        [DllImport("kernel32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        static extern int GetPrivateProfileSection(string sectionName, byte[] buffer, int bufferSize, string filename);

        /// <summary>
        /// Returns the raw section text as name=value entries separated by NUL characters, as
        /// GetPrivateProfileSection lays them out, or null if a FileNotFoundException is caught.
        /// </summary>
        static string GetSectionData(string iniFilename, string section) {
            string result;
            try {
                // Cannot be replaced by .NET API as this reads all names as well.
                var bytes = new byte[32768];
                int count = GetPrivateProfileSection(section, bytes, 32767, iniFilename);
                // GetPrivateProfileSection returns the buffer size minus two when the section does
                // not fit, here 32767 - 2 = 32765. The truncated data is still returned, with only
                // a warning left in mLastError.
                if (count == 32765) {
                    mLastError = $"Section {section}in file {iniFilename} contains too much data. Not all Keys could be retrieved.";
                }
                // Code page 1252 is not available on .NET Core until the code pages provider is
                // registered, so registration must come before GetEncoding.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                // Decoding only count bytes ignores the unused, zero-filled rest of the buffer.
                result = System.Text.Encoding.GetEncoding(1252).GetString(bytes, 0, count);
            }
            catch(FileNotFoundException ) {
                result = null;
            }
            return result;
        }
    }
    /// <summary>
    /// Immutable holder for one parsed INI entry: the symbolic name, the value with its wrapping
    /// characters already removed, and the section it came from. GetKeyValue builds one per entry
    /// and then picks by KeyName.
    /// </summary>
    public class SecurityKeyInfo {
        string mKeyName;
        string mKeyValue;
        string mKeyType;

        public string KeyName { get { return mKeyName; } }
        public string KeyValue { get { return mKeyValue; } }
        public string KeyType { get { return mKeyType; } }

        public SecurityKeyInfo(string keyName, string keyValue, string keyType) {
            mKeyName = keyName;
            mKeyValue = keyValue;
            mKeyType = keyType;
        }
    }
}
