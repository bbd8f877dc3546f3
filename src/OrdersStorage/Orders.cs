/*
 * Maps one row of the Orders table to an object for LINQ to SQL and reports each change made
 * through its mapped properties. Each mapped property reads a private backing field. Its setter
 * compares the new value with the stored one, and only when they differ does it raise
 * PropertyChanging, write the field, and raise PropertyChanged with the property's name. Each
 * ColumnAttribute names that backing field as Storage, so LINQ to SQL can fill the field directly
 * when it loads a row, and no events fire during loading. Four amount properties sit next to the
 * columns but have no mapping, so they are never read from or written to the table.
 */
using System;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;
namespace Brarovo.Front.Api.TorvoNia.OrdersStorage
{
	/// <summary>
	/// With no Name given, LINQ to SQL takes the table name from the class name, so renaming the
	/// class also changes which table is queried unless a Name is added.
	/// </summary>
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		/// <summary>
		/// One static instance is shared by every Orders object and every setter, so raising
		/// PropertyChanging never allocates. Its property name is empty, so listeners learn only
		/// that this object is about to change, not which member is changing.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _Id;
		
		private System.Guid _OrderId;
		
		private System.Nullable<System.Guid> _OrderTypeId;
		
		private int _TaxType;
		
		private string _RegistrationNumber;
		
		private System.Nullable<int> _SaleDocumentNumber;
		
		private System.Nullable<int> _RefundDocumentNumber;
		
		private string _Inn;
		
		private string _OrgName;
		
		private string _Address;
		
		private long _DateTime;
		
		private string _SaleFiscalNumber;
		
		private string _LotteryNumber;
		
		private bool _Prize;
		
		private decimal _TotalSum;
		
		private decimal _NonFiscalDiscountSum;
		
		private decimal _ChangeSum;
		
		private decimal _VatSum;
		
		private decimal _Sum;
		
		private bool _BraratroSaleCompleted;
		
		private bool _BraratroRefundCompleted;
		
		private decimal _CashSum;
		
		private decimal _CardSum;
		
		private bool _IsPrepayment;
		
		private System.Nullable<System.Guid> _PrepaymentId;
		
		private int _BraratroOrderNumber;
		
		private long _EditTimeStamp;
		
		private string _PartnerTin;
		
		private bool _PartnerTinRequested;

        private string _sn;

        private string _qr;

        private string _emarksCount;

        private string _verificationNumber;

        private string _rrn;
		
		#region Расширения для обратной совместимости
		
		/// <summary>
		/// These four auto-properties have no ColumnAttribute and raise no events, so assigning
		/// them does not mark the entity as changed. They start at 0 on every loaded or new object,
		/// and nothing set here survives a reload from the table.
		/// </summary>
		public decimal PaidAmount { get; set; }
		
		public decimal PaidAmountCard { get; set; }
		
		public decimal PartialAmount { get; set; }
		
		public decimal PrePaymentAmount { get; set; }

		#endregion
		
		/// <summary>
		/// LINQ to SQL needs a parameterless constructor to build objects from query rows; every
		/// field keeps its default until the mapper writes the column values into it.
		/// </summary>
		public Orders()
		{
		}
		/// <summary>
		/// The database assigns this identity key. Because AutoSync is OnInsert, LINQ to SQL writes
		/// the generated value back into _Id after the insert is submitted, so before that a new
		/// object holds 0. Setting it by hand on a new row does not choose the key.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				// Skipping equal values keeps no-op assignments from firing events, so assigning
				// the same value again does not make the change tracker treat the object as
				// modified.
				if ((this._Id != value))
				{
					// The changing event must come before the field is written so a listener can
					// still read the old value. The changed event comes after, so listeners read
					// the new one. Every setter below keeps this order.
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderId", DbType="UniqueIdentifier NOT NULL")]
		public System.Guid OrderId
		{
			get
			{
				return this._OrderId;
			}
			set
			{
				if ((this._OrderId != value))
				{
					this.SendPropertyChanging();
					this._OrderId = value;
					this.SendPropertyChanged("OrderId");
				}
			}
		}
		
		/// <summary>
		/// For Nullable&lt;Guid&gt;, the lifted != treats two nulls as equal and null versus any
		/// Guid as different. Clearing a set value to null therefore raises both events, while
		/// assigning null to null raises none.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderTypeId", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> OrderTypeId
		{
			get
			{
				return this._OrderTypeId;
			}
			set
			{
				if ((this._OrderTypeId != value))
				{
					this.SendPropertyChanging();
					this._OrderTypeId = value;
					this.SendPropertyChanged("OrderTypeId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TaxType", DbType="Int NOT NULL")]
		public int TaxType
		{
			get
			{
				return this._TaxType;
			}
			set
			{
				if ((this._TaxType != value))
				{
					this.SendPropertyChanging();
					this._TaxType = value;
					this.SendPropertyChanged("TaxType");
				}
			}
		}
		
		/// <summary>
		/// String != compares contents, not references, so assigning an equal but separate string
		/// is a no-op. The column holds at most 4000 characters, and null is allowed here.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RegistrationNumber", DbType="NVarChar(4000)")]
		public string RegistrationNumber
		{
			get
			{
				return this._RegistrationNumber;
			}
			set
			{
				if ((this._RegistrationNumber != value))
				{
					this.SendPropertyChanging();
					this._RegistrationNumber = value;
					this.SendPropertyChanged("RegistrationNumber");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SaleDocumentNumber", DbType="Int")]
		public System.Nullable<int> SaleDocumentNumber
		{
			get
			{
				return this._SaleDocumentNumber;
			}
			set
			{
				if ((this._SaleDocumentNumber != value))
				{
					this.SendPropertyChanging();
					this._SaleDocumentNumber = value;
					this.SendPropertyChanged("SaleDocumentNumber");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RefundDocumentNumber", DbType="Int")]
		public System.Nullable<int> RefundDocumentNumber
		{
			get
			{
				return this._RefundDocumentNumber;
			}
			set
			{
				if ((this._RefundDocumentNumber != value))
				{
					this.SendPropertyChanging();
					this._RefundDocumentNumber = value;
					this.SendPropertyChanged("RefundDocumentNumber");
				}
			}
		}
		
		/// <summary>
		/// Unlike the other string columns, this one is NOT NULL with CanBeNull=false, so a new
		/// order must be given a non-null Inn before it is submitted or the database rejects the
		/// row.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Inn", DbType="NVarChar(4000) NOT NULL", CanBeNull=false)]
		public string Inn
		{
			get
			{
				return this._Inn;
			}
			set
			{
				if ((this._Inn != value))
				{
					this.SendPropertyChanging();
					this._Inn = value;
					this.SendPropertyChanged("Inn");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrgName", DbType="NVarChar(4000)")]
		public string OrgName
		{
			get
			{
				return this._OrgName;
			}
			set
			{
				if ((this._OrgName != value))
				{
					this.SendPropertyChanging();
					this._OrgName = value;
					this.SendPropertyChanged("OrgName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Address", DbType="NVarChar(4000)")]
		public string Address
		{
			get
			{
				return this._Address;
			}
			set
			{
				if ((this._Address != value))
				{
					this.SendPropertyChanging();
					this._Address = value;
					this.SendPropertyChanged("Address");
				}
			}
		}
		
		/// <summary>
		/// Stored as a 64-bit integer, not a System.DateTime. Inside this class the simple name
		/// DateTime binds to this property, so any code added here that needs the System type must
		/// write it fully qualified.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DateTime", DbType="BigInt NOT NULL")]
		public long DateTime
		{
			get
			{
				return this._DateTime;
			}
			set
			{
				if ((this._DateTime != value))
				{
					this.SendPropertyChanging();
					this._DateTime = value;
					this.SendPropertyChanged("DateTime");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SaleFiscalNumber", DbType="NVarChar(4000)")]
		public string SaleFiscalNumber
		{
			get
			{
				return this._SaleFiscalNumber;
			}
			set
			{
				if ((this._SaleFiscalNumber != value))
				{
					this.SendPropertyChanging();
					this._SaleFiscalNumber = value;
					this.SendPropertyChanged("SaleFiscalNumber");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LotteryNumber", DbType="NVarChar(4000)")]
		public string LotteryNumber
		{
			get
			{
				return this._LotteryNumber;
			}
			set
			{
				if ((this._LotteryNumber != value))
				{
					this.SendPropertyChanging();
					this._LotteryNumber = value;
					this.SendPropertyChanged("LotteryNumber");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Prize", DbType="Bit NOT NULL")]
		public bool Prize
		{
			get
			{
				return this._Prize;
			}
			set
			{
				if ((this._Prize != value))
				{
					this.SendPropertyChanging();
					this._Prize = value;
					this.SendPropertyChanged("Prize");
				}
			}
		}
		
		/// <summary>
		/// All money columns use Decimal(29,4), which keeps four fractional digits. An in-memory
		/// value with more digits does not come back unchanged after it is saved and reloaded.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TotalSum", DbType="Decimal(29,4) NOT NULL")]
		public decimal TotalSum
		{
			get
			{
				return this._TotalSum;
			}
			set
			{
				if ((this._TotalSum != value))
				{
					this.SendPropertyChanging();
					this._TotalSum = value;
					this.SendPropertyChanged("TotalSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_NonFiscalDiscountSum", DbType="Decimal(29,4)")]
		public decimal NonFiscalDiscountSum
		{
			get
			{
				return this._NonFiscalDiscountSum;
			}
			set
			{
				if ((this._NonFiscalDiscountSum != value))
				{
					this.SendPropertyChanging();
					this._NonFiscalDiscountSum = value;
					this.SendPropertyChanged("NonFiscalDiscountSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ChangeSum", DbType="Decimal(29,4) NOT NULL")]
		public decimal ChangeSum
		{
			get
			{
				return this._ChangeSum;
			}
			set
			{
				if ((this._ChangeSum != value))
				{
					this.SendPropertyChanging();
					this._ChangeSum = value;
					this.SendPropertyChanged("ChangeSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_VatSum", DbType="Decimal(29,4) NOT NULL")]
		public decimal VatSum
		{
			get
			{
				return this._VatSum;
			}
			set
			{
				if ((this._VatSum != value))
				{
					this.SendPropertyChanging();
					this._VatSum = value;
					this.SendPropertyChanged("VatSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Sum", DbType="Decimal(29,4) NOT NULL")]
		public decimal Sum
		{
			get
			{
				return this._Sum;
			}
			set
			{
				if ((this._Sum != value))
				{
					this.SendPropertyChanging();
					this._Sum = value;
					this.SendPropertyChanged("Sum");
				}
			}
		}
		
		/// <summary>
		/// Bit NOT NULL flags are non-nullable bools, so a newly constructed order starts with
		/// false here and in the other flag columns until a caller sets them.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BraratroSaleCompleted", DbType="Bit NOT NULL")]
		public bool BraratroSaleCompleted
		{
			get
			{
				return this._BraratroSaleCompleted;
			}
			set
			{
				if ((this._BraratroSaleCompleted != value))
				{
					this.SendPropertyChanging();
					this._BraratroSaleCompleted = value;
					this.SendPropertyChanged("BraratroSaleCompleted");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BraratroRefundCompleted", DbType="Bit NOT NULL")]
		public bool BraratroRefundCompleted
		{
			get
			{
				return this._BraratroRefundCompleted;
			}
			set
			{
				if ((this._BraratroRefundCompleted != value))
				{
					this.SendPropertyChanging();
					this._BraratroRefundCompleted = value;
					this.SendPropertyChanged("BraratroRefundCompleted");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CashSum", DbType="Decimal(29,4) NOT NULL")]
		public decimal CashSum
		{
			get
			{
				return this._CashSum;
			}
			set
			{
				if ((this._CashSum != value))
				{
					this.SendPropertyChanging();
					this._CashSum = value;
					this.SendPropertyChanged("CashSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CardSum", DbType="Decimal(29,4) NOT NULL")]
		public decimal CardSum
		{
			get
			{
				return this._CardSum;
			}
			set
			{
				if ((this._CardSum != value))
				{
					this.SendPropertyChanging();
					this._CardSum = value;
					this.SendPropertyChanged("CardSum");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IsPrepayment", DbType="Bit NOT NULL")]
		public bool IsPrepayment
		{
			get
			{
				return this._IsPrepayment;
			}
			set
			{
				if ((this._IsPrepayment != value))
				{
					this.SendPropertyChanging();
					this._IsPrepayment = value;
					this.SendPropertyChanged("IsPrepayment");
				}
			}
		}
		
		/// <summary>
		/// PrepaymentId and IsPrepayment are independent columns. Nothing in this class keeps them
		/// consistent with each other, so callers must set both.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PrepaymentId", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> PrepaymentId
		{
			get
			{
				return this._PrepaymentId;
			}
			set
			{
				if ((this._PrepaymentId != value))
				{
					this.SendPropertyChanging();
					this._PrepaymentId = value;
					this.SendPropertyChanged("PrepaymentId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BraratroOrderNumber", DbType="Int NOT NULL")]
		public int BraratroOrderNumber
		{
			get
			{
				return this._BraratroOrderNumber;
			}
			set
			{
				if ((this._BraratroOrderNumber != value))
				{
					this.SendPropertyChanging();
					this._BraratroOrderNumber = value;
					this.SendPropertyChanged("BraratroOrderNumber");
				}
			}
		}
		
		/// <summary>
		/// This column is not marked IsVersion or IsDbGenerated, so LINQ to SQL treats it as an
		/// ordinary value. This class never updates it itself; whoever edits the order must assign
		/// it.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EditTimeStamp", DbType="BigInt NOT NULL")]
		public long EditTimeStamp
		{
			get
			{
				return this._EditTimeStamp;
			}
			set
			{
				if ((this._EditTimeStamp != value))
				{
					this.SendPropertyChanging();
					this._EditTimeStamp = value;
					this.SendPropertyChanged("EditTimeStamp");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PartnerTin", DbType="NVarChar(4000)")]
		public string PartnerTin
		{
			get
			{
				return this._PartnerTin;
			}
			set
			{
				if ((this._PartnerTin != value))
				{
					this.SendPropertyChanging();
					this._PartnerTin = value;
					this.SendPropertyChanged("PartnerTin");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PartnerTinRequested", DbType="Bit NOT NULL")]
		public bool PartnerTinRequested
		{
			get
			{
				return this._PartnerTinRequested;
			}
			set
			{
				if ((this._PartnerTinRequested != value))
				{
					this.SendPropertyChanging();
					this._PartnerTinRequested = value;
					this.SendPropertyChanged("PartnerTinRequested");
				}
			}
		}


        /// <summary>
        /// The later columns follow the same pattern. The string passed to SendPropertyChanged must
        /// match the property name exactly, here Qr rather than the field name _qr, or bindings
        /// listening by name will miss the change.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_qr", DbType = "NVarChar(4000)")]
        public string Qr
        {
            get
            {
                return this._qr;
            }
            set
            {
                if ((this._qr != value))
                {
                    this.SendPropertyChanging();
                    this._qr = value;
                    this.SendPropertyChanged("Qr");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_sn", DbType = "NVarChar(4000)")]
        public string Sn
        {
            get
            {
                return this._sn;
            }
            set
            {
                if ((this._sn != value))
                {
                    this.SendPropertyChanging();
                    this._sn = value;
                    this.SendPropertyChanged("Sn");
                }
            }
        }


        /// <summary>
        /// The count is kept as a string column, so comparing or summing it needs parsing by the
        /// caller. Nothing here checks that the text is numeric.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_emarksCount", DbType = "NVarChar(4000)")]
        public string EmarksCount
        {
            get
            {
                return this._emarksCount;
            }
            set
            {
                if ((this._emarksCount != value))
                {
                    this.SendPropertyChanging();
                    this._emarksCount = value;
                    this.SendPropertyChanged("EmarksCount");
                }
            }
        }


        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_rrn", DbType = "NVarChar(4000)")]
        public string Rrn
        {
            get
            {
                return this._rrn;
            }
            set
            {
                if ((this._rrn != value))
                {
                    this.SendPropertyChanging();
                    this._rrn = value;
                    this.SendPropertyChanged("Rrn");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_verificationNumber", DbType = "NVarChar(4000)")]
        public string VerificationNumber
        {
            get
            {
                return this._verificationNumber;
            }
            set
            {
                if ((this._verificationNumber != value))
                {
                    this.SendPropertyChanging();
                    this._verificationNumber = value;
                    this.SendPropertyChanged("VerificationNumber");
                }
            }
        }
        /// <summary>
        /// LINQ to SQL's change tracker can subscribe to PropertyChanging to learn when an entity
        /// is first about to change. UI or other listeners can use PropertyChanged to learn which
        /// property changed.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Virtual so a subclass can add work before each change. An override that never calls the
		/// base keeps listeners from hearing about changes. It always sends the shared empty-name
		/// args, whatever property is changing.
		/// </summary>
		protected virtual void SendPropertyChanging()
        {
			if ((this.PropertyChanging != null))
            {
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		
		/// <summary>
		/// Unlike the changing event, this one creates new args on each call so the receiver gets
		/// the name of the property that changed. If no one subscribed, the handler is null and
		/// nothing is raised.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
        {
			if ((this.PropertyChanged != null))
            {
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
