/*
 * Asks the register to print a report of a given type between a start and an end value, and reads
 * back the request number the reply refers to.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class PrintReportRequest
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;

        [DataMember(Name = "reportType")]
        public int ReportType;

        /// <summary>
        /// Left out of the serialized output while 0; the cashier and transaction type ids below
        /// behave the same way.
        /// </summary>
        [DataMember(Name = "deptId", EmitDefaultValue = false)]
        public int DepartmentId;

        [DataMember(Name = "cashierId", EmitDefaultValue = false)]
        public int CashierId;

        [DataMember(Name = "transactionTypeId", EmitDefaultValue = false)]
        public int TransactionTypeId;

        /// <summary>
        /// Always written, even when 0.
        /// </summary>
        [DataMember(Name = "startDate")]
        public long StartDate;

        [DataMember(Name = "endDate")]
        public long EndDate;
    }

    [DataContract]
    public sealed class PrintReportResponse : TorvoNiaResponsePacket
    {
        [DataMember(Name = "rseq")]
        public int RequestNumber;
    }
}
