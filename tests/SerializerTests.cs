using System.Linq;
using System.Text;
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
            var packet = TorvoNiaSerializer.Serialize(new CashInOutRequest { RequestNumber = 7, Amount = 12.5m, IsCashIn = 1 },
                TorvoNiaOperationCodes.CashInOut, Key);

            Assert.Equal(new byte[] { 0xD5, 0x80, 0xD4, 0xB4, 0xD5, 0x84, 0, 6, 11, 0 }, packet.Take(10).ToArray());
            Assert.Equal(packet.Length - 12, (packet[10] << 8) | packet[11]);
            var json = Encoding.UTF8.GetString(TorvoNiaDevice.RegisterServer.TripleDes(false, packet.Skip(12).ToArray(), Key));
            Assert.Contains("\"seq\":7", json);
            Assert.Contains("12.5", json);
        }

        [Fact]
        public void AnswerIsDecryptedIntoTheResponse()
        {
            var response = TorvoNiaSerializer.Deserialize<LoginResponse>(TestHost.Answer(200, "{\"key\":\"abc\"}", Key), Key);

            Assert.Equal("abc", response.SessionKey);
            Assert.Equal(6, response.ProtocolVersionLo);
            Assert.Equal(3, response.ProgramVersionBuild);
        }

        [Fact]
        public void AnswerShorterThanItsLengthIsRefused()
        {
            var answer = TestHost.Answer(200, "{\"key\":\"abc\"}", Key);

            Assert.Throws<DeviceException>(() => TorvoNiaSerializer.Deserialize<LoginResponse>(answer.Take(answer.Length - 1).ToArray(), Key));
        }
    }
}
