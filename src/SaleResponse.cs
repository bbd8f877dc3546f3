/*
 * Reads the register's reply to a fiscal cheque. TorvoNiaChequeResponse holds the fields that sale
 * and refund replies share: document number, registration and serial numbers, taxpayer data and
 * time. TorvoNiaSaleResponse adds the fiscal number, lottery, totals, change, QR data and e-mark
 * count.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public class TorvoNiaChequeResponse: TorvoNiaResponsePacket
    {
        [DataMember(Name = "rseq")]
        public int DocumentNumber;

        [DataMember(Name = "crn")]
        public string RegistrationNumber;

        [DataMember(Name = "sn")]
        public string SerialNumber;

        [DataMember(Name = "tin")]
        public string Inn;

        [DataMember(Name = "taxpayer")]
        public string OrgName;

        [DataMember(Name = "address")]
        public string Address;

        /// <summary>
        /// Read as a long here, while ReceiptInfoResponse keeps "time" as a string.
        /// </summary>
        [DataMember(Name = "time")]
        public long DateTime;
    }

    [DataContract]
    public sealed class TorvoNiaSaleResponse: TorvoNiaChequeResponse
    {
        [DataMember(Name = "fiscal")]
        public string FiscalNumber;

        [DataMember(Name = "lottery")]
        public string LotteryNumber;

        [DataMember(Name = "prize")]
        public byte Prize;

        [DataMember(Name = "total")]
        public decimal TotalSum;

        [DataMember(Name = "change")]
        public decimal ChangeSum;

        [DataMember(Name = "qr")]
        public string FiscalQrCode;

        [DataMember(Name = "rrn")]
        public string ResponseRRN;

        [DataMember(Name = "verificationNumber")]
        public string VerificationNumber;

        /// <summary>
        /// Arrives as a string, not as a number.
        /// </summary>
        [DataMember(Name = "emarksCount")]
        public string EmarksCount;

        /// <summary>
        /// Runs after the serializer has filled every member, so whatever came in under "lottery"
        /// is replaced and LotteryNumber is never null afterwards.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Для ССП лотерея не поддерживается и ставится по-умолчанию null. 
            // Это приводит к ошибкам, связанным с десериализацией ответа в этом плагине.
            // Лучший вариант - устанавливать по-умолчанию в пустую строку.
            LotteryNumber = string.Empty;
        }
    }
}
