/*
 * Frames requests for a device protocol and parses its replies. Serialize turns an object into
 * JSON with DataContractJsonSerializer, encrypts it with Triple DES through TransformTripleDes,
 * and prepends a 12-byte header built from the shared StartEsc bytes. Deserialize checks an
 * 11-byte reply header, turns a non-OK response code into a DeviceException, and then decrypts the
 * JSON payload and reads it into TResult. StartEsc is static state, so SetVersion changes the
 * header of every later request. RemoveBytes, FindBytes and ReplaceBytes are standalone
 * byte-sequence helpers, and ReplaceBytes builds on FindBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TorvoNia.Resources;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// These JsonProperty names apply when the types are read or written with Newtonsoft.Json; the
    /// DataContractJsonSerializer used below does not read them.
    /// </summary>
    public sealed class DummyStatusResponse
    {
        [JsonProperty("d")]
        public List<DummyDepartment> Departments { get; set; }

        [JsonProperty("c")]
        public List<DummyCategory> Categories { get; set; }
    }

    public sealed class DummyDepartment
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }
    }

    public sealed class DummyCategory
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("deps")]
        public List<int> DepartmentIds { get; set; }
    }

    public static class TorvoNiaSerializer
    {
        /// <summary>
        /// Size of a reply header: bytes 0-4 hold versions, 5-6 the response code and 7-8 the
        /// payload length. The payload starts at index 11, so an 11-byte reply carries no payload.
        /// Requests use a 12-byte header instead.
        /// </summary>
        internal const int MinResponseLength = 11;
        private const short ResponseCodeOk = 200;
        /// <summary>
        /// Index in StartEsc where SetVersion writes the major number; the minor number goes to the
        /// next index.
        /// </summary>
        private const int VersionOffset = 6;

        /// <summary>
        /// Used here only to turn JSON bytes into text for the log.
        /// </summary>
        public static readonly Encoding DeviceEncoding = Encoding.UTF8;

        /// <summary>
        /// Copied verbatim as the first eight bytes of every request; SetVersion overwrites its
        /// last two bytes in place.
        /// </summary>
        private static readonly byte[] StartEsc = { 213, 128, 212, 180, 213, 132, 0, 6 };

        /// <summary>
        /// A code missing from this table, such as 106, still raises an error in Deserialize, but
        /// with the generic unknown-error text.
        /// </summary>
        private static readonly Dictionary<int, string> OperationErrors = new Dictionary<int, string>
        {
            { 101, TorvoNiaLocalResources.ErrorDescription_101 },
            { 102, TorvoNiaLocalResources.ErrorDescription_102 },
            { 103, TorvoNiaLocalResources.ErrorDescription_103 },
            { 104, TorvoNiaLocalResources.ErrorDescription_104 },
            { 105, TorvoNiaLocalResources.ErrorDescription_105 },
            { 111, TorvoNiaLocalResources.ErrorDescription_111 },
            { 112, TorvoNiaLocalResources.ErrorDescription_112 },
            { 113, TorvoNiaLocalResources.ErrorDescription_113 },
            { 121, TorvoNiaLocalResources.ErrorDescription_121 },
            { 141, TorvoNiaLocalResources.ErrorDescription_141 },
            { 142, TorvoNiaLocalResources.ErrorDescription_142 },
            { 143, TorvoNiaLocalResources.ErrorDescription_143 },
            { 144, TorvoNiaLocalResources.ErrorDescription_144 },
            { 145, TorvoNiaLocalResources.ErrorDescription_145 },
            { 151, TorvoNiaLocalResources.ErrorDescription_151 },
            { 152, TorvoNiaLocalResources.ErrorDescription_152 },
            { 153, TorvoNiaLocalResources.ErrorDescription_153 },
            { 154, TorvoNiaLocalResources.ErrorDescription_154 },
            { 155, TorvoNiaLocalResources.ErrorDescription_155 },
            { 156, TorvoNiaLocalResources.ErrorDescription_156 },
            { 157, TorvoNiaLocalResources.ErrorDescription_157 },
            { 158, TorvoNiaLocalResources.ErrorDescription_158 },
            { 159, TorvoNiaLocalResources.ErrorDescription_159 },
            { 160, TorvoNiaLocalResources.ErrorDescription_160 },
            { 161, TorvoNiaLocalResources.ErrorDescription_161 },
            { 162, TorvoNiaLocalResources.ErrorDescription_162 },
            { 163, TorvoNiaLocalResources.ErrorDescription_163 },
            { 164, TorvoNiaLocalResources.ErrorDescription_164 },
            { 165, TorvoNiaLocalResources.ErrorDescription_165 },
            { 166, TorvoNiaLocalResources.ErrorDescription_166 },
            { 167, TorvoNiaLocalResources.ErrorDescription_167 },
            { 168, TorvoNiaLocalResources.ErrorDescription_168 },
            { 169, TorvoNiaLocalResources.ErrorDescription_169 },
            { 170, TorvoNiaLocalResources.ErrorDescription_170 },
            { 171, TorvoNiaLocalResources.ErrorDescription_171 },
            { 172, TorvoNiaLocalResources.ErrorDescription_172 },
            { 173, TorvoNiaLocalResources.ErrorDescription_173 },
            { 174, TorvoNiaLocalResources.ErrorDescription_174 },
            { 175, TorvoNiaLocalResources.ErrorDescription_175 },
            { 176, TorvoNiaLocalResources.ErrorDescription_176 },
            { 177, TorvoNiaLocalResources.ErrorDescription_177 },
            { 178, TorvoNiaLocalResources.ErrorDescription_178 },
            { 179, TorvoNiaLocalResources.ErrorDescription_179 },
            { 180, TorvoNiaLocalResources.ErrorDescription_180 },
            { 181, TorvoNiaLocalResources.ErrorDescription_181 },
            { 182, TorvoNiaLocalResources.ErrorDescription_182 },
            { 183, TorvoNiaLocalResources.ErrorDescription_183 },
            { 184, TorvoNiaLocalResources.ErrorDescription_184 },
            { 185, TorvoNiaLocalResources.ErrorDescription_185 },
            { 186, TorvoNiaLocalResources.ErrorDescription_186 },
            { 187, TorvoNiaLocalResources.ErrorDescription_187 },
            { 188, TorvoNiaLocalResources.ErrorDescription_188 },
            { 189, TorvoNiaLocalResources.ErrorDescription_189 },
            { 190, TorvoNiaLocalResources.ErrorDescription_190 },
            { 191, TorvoNiaLocalResources.ErrorDescription_191 },
            { 192, TorvoNiaLocalResources.ErrorDescription_192 },
            { 193, TorvoNiaLocalResources.ErrorDescription_193 },
            { 195, TorvoNiaLocalResources.ErrorDescription_195 },
            { 400, TorvoNiaLocalResources.ErrorDescription_400 },
            { 402, TorvoNiaLocalResources.ErrorDescription_402 },
            { 403, TorvoNiaLocalResources.ErrorDescription_403 },
            { 404, TorvoNiaLocalResources.ErrorDescription_404 },
            { 408, TorvoNiaLocalResources.ErrorDescription_408 },
            { 500, TorvoNiaLocalResources.ErrorDescription_500 },
            { 615, TorvoNiaLocalResources.ErrorDescription_615 }
        };

        /// <summary>
        /// Read on each access, so it always returns the current PluginContext.Log.
        /// </summary>
        private static ILog Log
        {
            get { return PluginContext.Log; }
        }

        /// <summary>
        /// Changes the shared header for all later Serialize calls in the process. The byte casts
        /// keep only the low eight bits, so 258 is sent as 2.
        /// </summary>
        public static void SetVersion(int major, int minor)
        {
            StartEsc[VersionOffset] = (byte)major;
            StartEsc[VersionOffset + 1] = (byte)minor;
        }

        public static byte[] Serialize<TRequest>(TRequest graph, TorvoNiaOperationCodes operationCode, byte[] key) where TRequest : class
        {
            if (graph == null)
            {
                throw new ArgumentNullException(nameof(graph));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            var jsonStream = new MemoryStream();
            // Uses the runtime type from graph.GetType() rather than TRequest, so members of a
            // derived class are serialized too.
            new DataContractJsonSerializer(graph.GetType()).WriteObject(jsonStream, graph);
            var jsonBytes = jsonStream.ToArray();
            // The plaintext JSON is logged before encryption.
            Log.InfoFormat("Request: {0}", DeviceEncoding.GetString(jsonBytes));

            var encrypted = TransformTripleDes(true, jsonBytes, key);
            // PKCS7 always adds padding, so the ciphertext length is the next multiple of 8 above
            // the JSON length: 13 bytes become 16, and 16 become 24.
            var dataLength = (short)encrypted.Length;
            // On a little-endian host the bytes are reversed, so the length always goes out
            // big-endian: 24 is written as 0x00 0x18.
            var lengthBytes = BitConverter.IsLittleEndian
                ? BitConverter.GetBytes(dataLength).Reverse().ToArray()
                : BitConverter.GetBytes(dataLength);

            // Layout: bytes 0-7 hold StartEsc, 8 the operation code, 9 a zero and 10-11 the
            // length, followed by the ciphertext. A 24-byte ciphertext gives a 36-byte packet.
            var packet = new byte[12 + encrypted.Length];
            Array.Copy(StartEsc, 0, packet, 0, StartEsc.Length);
            // Only the low byte of the enum value fits in the header.
            packet[8] = (byte)operationCode;
            packet[9] = 0;
            Array.Copy(lengthBytes, 0, packet, 10, lengthBytes.Length);
            Array.Copy(encrypted, 0, packet, 12, encrypted.Length);

            // The total packet size is logged only at Debug level.
            if (TorvoNiaConfig.Instance.IsLogEnabled(TorvoNiaConfig.TorvoNiaLogLevel.Debug))
            {
                Log.InfoFormat("Data Length: {0} byte(s)", packet.Length);
            }
            return packet;
        }

        public static TResult Deserialize<TResult>(byte[] data, byte[] key) where TResult : TorvoNiaResponsePacket
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            // An empty reply and a too-short reply are reported with different messages.
            if (data.Length == 0)
            {
                Log.ErrorFormat("Empty response received");
                throw new DeviceException(TorvoNiaLocalResources.NoResponseError);
            }
            if (data.Length < MinResponseLength)
            {
                Log.ErrorFormat("Incorrect response length: {0}", data.Length);
                throw new DeviceException(TorvoNiaLocalResources.IncorrectResponseError);
            }

            // The code is big-endian in bytes 5 and 6: 0x00 0xC8 reads as 200.
            var responseCode = BitConverter.ToInt16(BitConverter.IsLittleEndian
                ? data.Skip(5).Take(2).Reverse().ToArray()
                : data.Skip(5).Take(2).ToArray(), 0);

            // Checked before the length fields, so an error reply needs no valid payload; the
            // numeric code is passed to the exception along with the text.
            if (responseCode != ResponseCodeOk)
            {
                string description;
                var errorText = OperationErrors.TryGetValue(responseCode, out description)
                    ? description
                    : TorvoNiaLocalResources.ErrorUnknown;
                Log.ErrorFormat("Device operation error: ({0}) {1}", responseCode, errorText);
                throw new DeviceException(responseCode, String.Format(TorvoNiaLocalResources.DeviceOperationError, responseCode, errorText));
            }

            var expectedLength = BitConverter.ToInt16(BitConverter.IsLittleEndian
                ? data.Skip(7).Take(2).Reverse().ToArray()
                : data.Skip(7).Take(2).ToArray(), 0);
            // Everything after the 11-byte header counts as payload, so a 35-byte reply has 24.
            // Bytes 9 and 10 are not read.
            var actualLength = data.Length - MinResponseLength;

            TResult result;
            // If either length is nonzero, the two must match exactly, so trailing extra bytes
            // fail as well as a short payload. If both are zero, there is nothing to decrypt.
            if (actualLength > 0 || expectedLength > 0)
            {
                if (expectedLength != actualLength)
                {
                    Log.ErrorFormat("Incorrect data length: {0}, expected: {1}", actualLength, expectedLength);
                    throw new DeviceException(TorvoNiaLocalResources.IncorrectResponseError);
                }

                // Since the lengths matched, this takes the whole rest of the reply.
                var encrypted = data.Skip(MinResponseLength).Take(expectedLength).ToArray();
                // Decrypts with the same key, mode and padding that Serialize uses.
                var decrypted = TransformTripleDes(false, encrypted, key);
                Log.InfoFormat("Response code:{0}, data: {1}", responseCode, DeviceEncoding.GetString(decrypted));

                using (var jsonStream = new MemoryStream(decrypted))
                {
                    // Reads with the declared TResult, so the JSON must fit that type.
                    result = (TResult)new DataContractJsonSerializer(typeof(TResult)).ReadObject(jsonStream);
                }
            }
            else
            {
                Log.InfoFormat("Response code:{0}", responseCode);
                // Creates the object without running any constructor or field initializer, leaving
                // every field at its default.
                result = (TResult)FormatterServices.GetUninitializedObject(typeof(TResult));
            }

            // Version bytes 0-4 are copied in both branches after any payload is read, so they
            // overwrite whatever the JSON set for these properties.
            result.ProtocolVersionHi = data[0];
            result.ProtocolVersionLo = data[1];
            result.ProgramVersionHi = data[2];
            result.ProgramVersionLo = data[3];
            result.ProgramVersionBuild = data[4];
            return result;
        }

        /// <summary>
        /// Removes every non-overlapping occurrence of pattern, scanning left to right: input 1 2 3
        /// 2 3 4 with pattern 2 3 gives 1 4. An empty pattern returns the input array itself.
        /// </summary>
        public static byte[] RemoveBytes(byte[] input, byte[] pattern)
        {
            if (pattern.Length == 0)
            {
                return input;
            }

            var result = new List<byte>();
            int index;
            // Stops at the last index where a full match still fits; a pattern longer than the
            // input skips this loop entirely.
            for (index = 0; index <= input.Length - pattern.Length; index++)
            {
                if (pattern.Where((value, offset) => input[index + offset] != value).Any())
                {
                    result.Add(input[index]);
                }
                else
                {
                    // Together with the loop's own increment, this jumps past the whole match.
                    index += pattern.Length - 1;
                }
            }

            // Copies the tail that is too short to hold a match, starting wherever the first loop
            // stopped.
            for (; index < input.Length; index++)
            {
                result.Add(input[index]);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the first index at or after startIndex where find occurs, or -1. Searching 1 1 2
        /// for 1 2, the mismatch at index 1 steps back, the scan restarts there, and the result is
        /// 1.
        /// </summary>
        public static int FindBytes(byte[] src, byte[] find, int startIndex = 0)
        {
            var position = -1;
            var matched = 0;
            for (var i = startIndex; i < src.Length; i++)
            {
                if (src[i] == find[matched])
                {
                    if (matched == find.Length - 1)
                    {
                        position = i - matched;
                        break;
                    }
                    matched++;
                }
                else
                {
                    // Steps back by the length of the partial match; after the loop increment, the
                    // scan resumes one byte past where that partial match began.
                    i -= matched;
                    matched = 0;
                }
            }
            return position;
        }

        /// <summary>
        /// Replaces every occurrence of search with repl, building a new array for each one: 1 2 3
        /// 2 with search 2 and repl 9 9 gives 1 9 9 3 9 9. With no match, the original src array is
        /// returned.
        /// </summary>
        public static byte[] ReplaceBytes(byte[] src, byte[] search, byte[] repl)
        {
            byte[] result = null;
            byte[] source = null;
            var position = FindBytes(src, search);
            while (position >= 0)
            {
                // The first replacement reads src, and later ones read the previous result.
                source = source == null ? src : result;

                result = new byte[source.Length - search.Length + repl.Length];
                Buffer.BlockCopy(source, 0, result, 0, position);
                Buffer.BlockCopy(repl, 0, result, position, repl.Length);
                Buffer.BlockCopy(source, position + search.Length, result, position + repl.Length, source.Length - (position + search.Length));
                // The search resumes after the inserted bytes, so a repl that contains search is
                // not replaced again.
                position = FindBytes(result, search, position + repl.Length);
            }
            return result ?? src;
        }

        /// <summary>
        /// Uses Triple DES in ECB mode with PKCS7 padding, so no IV is set; toEncrypt decides
        /// whether the call encrypts or decrypts. Setting Key throws if its length is not a valid
        /// Triple DES key size of 16 or 24 bytes.
        /// </summary>
        private static byte[] TransformTripleDes(bool toEncrypt, byte[] data, byte[] key)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            var provider = new TripleDESCryptoServiceProvider
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            using (provider)
            {
                return (toEncrypt ? provider.CreateEncryptor() : provider.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
