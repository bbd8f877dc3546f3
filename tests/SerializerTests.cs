/*
 * Calls TorvoNiaSerializer directly on packets built here, using a fixed 24-byte Triple DES key,
 * and cross-checks the result with the register double's own TripleDes. The constructor touches
 * TestHost.Host so that the static test host, along with the plug-in's log, exists before the
 * serializer runs.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.Exceptions;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    public class SerializerTests
    {
        private static readonly byte[] Key = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();

        public SerializerTests()
        {
            Assert.NotNull(TestHost.Host);
        }

        [Fact]
        public void RequestPacketHasHeaderOperationLengthAndEncryptedJson()
        {
            var packet = TorvoNiaSerializer.Serialize(new CashInOutRequest { RequestNumber = 7, Amount = 12.5m, IsCashIn = 1, Description = "Размен" },
                TorvoNiaOperationCodes.CashInOut, Key);

            // The packet opens with a fixed header, and the operation code sits at index 8, the
            // same place the answer tests' proxy reads it from.
            Assert.Equal(new byte[] { 0xD5, 0x80, 0xD4, 0xB4, 0xD5, 0x84, 0, 6, 11, 0 }, packet.Take(10).ToArray());
            // The last two header bytes give the payload length, big-endian.
            Assert.Equal(packet.Length - 12, (packet[10] << 8) | packet[11]);
            // The payload decrypts with the same key back into the request's JSON, where
            // RequestNumber is written as seq.
            var json = Encoding.UTF8.GetString(TorvoNiaDevice.RegisterServer.TripleDes(false, packet.Skip(12).ToArray(), Key));
            Assert.Contains("\"seq\":7", json);
            Assert.Contains("12.5", json);
            Assert.Contains("\"description\":\"Размен\"", json);
        }

        [Fact]
        public void ReplaceBytesKeepsDataWithoutThePatternAndDoublesAnEscapeByteOnce()
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, TorvoNiaSerializer.ReplaceBytes(new byte[] { 1, 2, 3 }, new byte[] { 9 }, new byte[] { 8 }));
            // Runs on a task with a five-second wait, so a loop that keeps finding the doubled
            // byte fails the test instead of hanging it; each 0x7D must be doubled exactly once.
            var doubling = Task.Run(() => TorvoNiaSerializer.ReplaceBytes(new byte[] { 1, 0x7D, 2, 0x7D }, new byte[] { 0x7D }, new byte[] { 0x7D, 0x7D }));

            Assert.True(doubling.Wait(5000));
            Assert.Equal(new byte[] { 1, 0x7D, 0x7D, 2, 0x7D, 0x7D }, doubling.Result);
        }

        [Fact]
        public void AnswerIsDecryptedIntoTheResponse()
        {
            var response = TorvoNiaSerializer.Deserialize<LoginResponse>(TestHost.Answer(200, "{\"key\":\"abc\"}", Key), Key);

            Assert.Equal("abc", response.SessionKey);
            // Both versions come from the header that TestHost.Answer writes: 6 in byte 1 and 3 in
            // byte 4.
            Assert.Equal(6, response.ProtocolVersionLo);
            Assert.Equal(3, response.ProgramVersionBuild);
        }

        [Fact]
        public void AnswerShorterThanItsLengthIsRefused()
        {
            var answer = TestHost.Answer(200, "{\"key\":\"abc\"}", Key);

            // Dropping the last byte leaves less payload than the length field states.
            Assert.Throws<DeviceException>(() => TorvoNiaSerializer.Deserialize<LoginResponse>(answer.Take(answer.Length - 1).ToArray(), Key));
        }
    }
}
