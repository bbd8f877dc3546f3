/*
 * Maps one row of the "Orders" table for LINQ to SQL, holding an order's receipt data:
 * registration and document numbers, organisation details, payment split and lottery result. The
 * full constructor fills a new record and gives it fresh defaults, while the parameterless one is
 * left for row materialization, so only the full one generates an Id or an edit stamp. The two
 * members with no Column attribute live on the object only and are not mapped to the table.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
    [Table(Name = "Orders")]
    public sealed class TorvoNiaOrderEntityItem
    {
        /// <summary>
        /// Used when rows are read back: LINQ to SQL needs a parameterless constructor, and in that
        /// path every mapped value, including Id, comes from the stored row.
        /// </summary>
        public TorvoNiaOrderEntityItem() { }

        public TorvoNiaOrderEntityItem(Guid orderId,
                                          decimal sum,
                                          Guid? orderTypeId,
                                          int taxType,
                                          string registrationNumber,
                                          int saleDocumentNumber,
                                          string inn,
                                          string orgName,
                                          string address,
                                          long dateTime,
                                          string saleFiscalNumber,
                                          string lotteryNumber,
                                          bool prize,
                                          decimal totalSum,
                                          decimal changeSum,
                                          decimal vatSum,
                                          decimal cashSum,
                                          decimal cardSum,
                                          bool isPrepay = false,
                                          int braratroOrderNumber = 0,
                                          long? editTimeStamp = null)
        {
            // A new key for every construction, so two records built for the same OrderId get
            // different Ids; nothing here makes OrderId unique.
            Id = Guid.NewGuid();
            OrderId = orderId;
            Sum = sum;
            OrderTypeId = orderTypeId;
            TaxType = taxType;
            RegistrationNumber = registrationNumber;
            SaleDocumentNumber = saleDocumentNumber;
            Inn = inn;
            OrgName = orgName;
            Address = address;
            DateTime = dateTime;
            SaleFiscalNumber = saleFiscalNumber;
            LotteryNumber = lotteryNumber;
            Prize = prize;
            TotalSum = totalSum;
            ChangeSum = changeSum;
            VatSum = vatSum;
            // Both completion flags start false on each new record; nothing in this class sets
            // them true.
            BraratroSaleCompleted = false;
            BraratroRefundCompleted = false;
            IsPrepayment = isPrepay;
            CardSum = cardSum;
            CashSum = cashSum;
            BraratroOrderNumber = braratroOrderNumber;
            // The fully qualified System.DateTime is required because the class's own DateTime
            // property hides the type name. Only null falls back to the current UTC time via
            // ToUnixTime(false); an explicit 0 is kept as 0.
            EditTimeStamp =  editTimeStamp ?? System.DateTime.UtcNow.ToUnixTime(false);
        }

        [Column(IsPrimaryKey = true, CanBeNull = false)]
        public Guid Id { get; set; }
        [Column(CanBeNull = false)]
        public Guid OrderId { get; set; }
        [Column]
        public Guid? OrderTypeId { get; set; }
        [Column(CanBeNull = false)]
        public int TaxType { get; set; }
        [Column(CanBeNull = false)]
        public string RegistrationNumber { get; set; }
        [Column]
        public int? SaleDocumentNumber { get; set; }
        [Column]
        public int? RefundDocumentNumber { get; set; }
        [Column(CanBeNull = false)]
        public string Inn { get; set; }
        [Column(CanBeNull = false)]
        public string OrgName { get; set; }
        [Column(CanBeNull = false)]
        public string Address { get; set; }
        [Column(CanBeNull = false)]
        public long DateTime { get; set; }
        [Column(CanBeNull = false)]
        public string SaleFiscalNumber { get; set; }
        [Column(CanBeNull = false)]
        public string LotteryNumber { get; set; }
        [Column(CanBeNull = false)]
        public bool Prize { get; set; }
        [Column(CanBeNull = false)]
        public decimal TotalSum { get; set; }
        [Column(CanBeNull = false)]
        public decimal ChangeSum { get; set; }
        [Column(CanBeNull = false)]
        public decimal VatSum { get; set; }
        [Column(CanBeNull = false)]
        public decimal Sum { get; set; }
        
        [Column(CanBeNull = false)] 
        public bool BraratroSaleCompleted { get; set; }
        
        [Column(CanBeNull = false)] 
        public bool BraratroRefundCompleted { get; set; }
        
        [Column(CanBeNull = false)]
        [DefaultValue(0)]
        public decimal CashSum { get; set; }
        
        [Column(CanBeNull = false)]
        [DefaultValue(0)]
        public decimal CardSum { get; set; }
        
        [Column(CanBeNull = false)]
        [DefaultValue(false)]
        public bool IsPrepayment { get; set; }
        
        [Column(CanBeNull = false)]
        [DefaultValue(0)]
        public int BraratroOrderNumber { get; set; }
        
        [Column(CanBeNull = false)]
        [DefaultValue(0)]
        public long EditTimeStamp { get; set; }
        
        /// <summary>
        /// Has no Column attribute, so it is not mapped to the table and is lost when the row is
        /// read back.
        /// </summary>
        public string PartnerTin { get; set; }
        
        public bool PartnerTinRequested { get; set; }
    }
}
