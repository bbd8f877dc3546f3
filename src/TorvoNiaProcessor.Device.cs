/*
 * Device side of the TorvoNia cash register: the POS asks it for device info and settings, starts
 * and stops it, and hands it cheque, report and service tasks. Start, Stop, Setup and RemoveDevice
 * move state between Running and Stopped, and GetDeviceInfo reports that state with
 * deviceSettings, building defaults while Setup has supplied none. DoCheque prints nothing and
 * returns the fiscal number already kept in PluginHelpers.TorvoNiaContext. DoOpenSession saves the
 * session start that the X and Z reports then use as the start of their window. Service commands
 * offered by GetQueryInfo are dispatched by name in DirectIo, and most other register tasks return
 * an empty result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Brarovo.Front.Api.TorvoNia.braratroCard;
using Brarovo.Front.Api.TorvoNia.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TorvoNia
{
	public sealed partial class TorvoNiaProcessor : IChequeTaskProcessor, ICashRegister, IDevice, IDisposable
	{
		/// <summary>
		/// Adds a column to Orders when INFORMATION_SCHEMA.COLUMNS lists none with this name, and
		/// that view compares names without regard to case. SQLite accepts ADD COLUMN with NOT NULL
		/// only when a non-null default is given, hence the DEFAULT clause. name, type and
		/// defaultValue go into the SQL as plain text: ("CashSum", "TEXT") gives ALTER TABLE Orders
		/// ADD COLUMN CashSum TEXT NOT NULL DEFAULT 0.
		/// </summary>
		private static void ResolveColumn(TorvoNiaOrders context, string name, string type, string defaultValue = "0")
		{
			// COUNT returns one row even when nothing matches, so First() always has a value here.
			if (context.ExecuteQuery<int>("SELECT COUNT(COLUMN_NAME) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Orders' AND COLUMN_NAME = {0}", name).First() == 0)
			{
				context.ExecuteCommand("ALTER TABLE Orders ADD COLUMN " + name + " " + type + " NOT NULL DEFAULT " + defaultValue);
			}
		}

		public string CodeName
		{
			get
			{
				return "TorvoNia Processor";
			}
		}

		private static ILog Log
		{
			get
			{
				return PluginContext.Log;
			}
		}

		/// <summary>
		/// Static, so one value is shared by every processor instance.
		/// </summary>
		public static bool CashRegisterInited { get; set; }

		public Guid DeviceId { get; set; }

		/// <summary>
		/// DeviceName and FactoryCode both report CashRegisterName.
		/// </summary>
		public string DeviceName
		{
			get
			{
				return CashRegisterName;
			}
		}

		public string FactoryCode
		{
			get
			{
				return CashRegisterName;
			}
		}

		public string Description
		{
			get
			{
				return CashRegisterDescription;
			}
		}

		/// <summary>
		/// The same settings that GetDeviceInfo builds, minus FriendlyName: empty lists, and a
		/// single FFD choice whose empty Name is the default, labelled NoFfd.
		/// </summary>
		private DeviceSettings DefaultDeviceSettings()
		{
			return new CashRegisterSettings
			{
				FactoryCode = this.FactoryCode,
				Description = this.Description,
				Settings = new List<DeviceSetting>(),
				FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>(),
				FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>(),
				OfdProtocolVersion = new DeviceCustomEnumSetting
				{
					Name = "OfdProtocolVersion",
					Label = "FFD Version",
					Values = new List<DeviceCustomEnumSettingValue>
					{
						new DeviceCustomEnumSettingValue
						{
							Name = "",
							IsDefault = true,
							Label = "NoFfd"
						}
					}
				}
			};
		}

		public DeviceInfo GetDeviceInfo()
		{
			Log.Info("GetDeviceInfo");
			// Defaults are built only while deviceSettings is null; once Setup has stored
			// settings, they are returned as given.
			if (deviceSettings == null)
			{
				deviceSettings = new CashRegisterSettings
				{
					FactoryCode = this.FactoryCode,
					Description = this.Description,
					FriendlyName = CashRegisterName,
					Settings = new List<DeviceSetting>(),
					FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>(),
					FiscalRegisterPaymentTypes = new List<FiscalRegisterPaymentType>(),
					OfdProtocolVersion = new DeviceCustomEnumSetting
					{
						Name = "OfdProtocolVersion",
						Label = "FFD Version",
						Values = new List<DeviceCustomEnumSettingValue>
						{
							new DeviceCustomEnumSettingValue
							{
								Name = "",
								IsDefault = true,
								Label = "NoFfd"
							}
						}
					}
				};
			}
			// The state goes into the result twice, as its value and as its name.
			return new DeviceInfo(state, state.ToString(), deviceSettings);
		}

		public void Start()
		{
			Log.Info("Start");
			// Without configuration the device stays Stopped, and staff see the
			// PluginNotConfigured message for 30 seconds.
			if (!TorvoNiaConfig.Instance.IsConfigured())
			{
				PluginContext.Operations.AddErrorMessage(TorvoNiaLocalResources.PluginNotConfigured, CashRegisterName, TimeSpan.FromSeconds(30));
				state = State.Stopped;
				return;
			}
			state = State.Running;
		}

		public void Stop()
		{
			Log.Info("Stop");
			state = State.Stopped;
		}

		public void Setup(DeviceSettings newSettings)
		{
			if (newSettings == null)
			{
				throw new ArgumentNullException(nameof(newSettings));
			}
			// The cast throws InvalidCastException for any DeviceSettings that is not a
			// CashRegisterSettings; the null check runs first, so a null gives
			// ArgumentNullException instead.
			deviceSettings = (CashRegisterSettings)newSettings;
			Log.Info("Setup");
			// Autorun sets Running at once; without it the state is left as it was.
			if (newSettings.Autorun)
			{
				state = State.Running;
			}
		}

		public void RemoveDevice()
		{
			Log.Info("RemoveDevice");
			state = State.Stopped;
		}

		public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context)
		{
			Log.Info("DoCheque");
			// Nothing is printed here. The number comes from the order store, which
			// PluginHelpers.TorvoNiaContext must already hold. It is 0 when the order has no row,
			// and it fills both number slots of the result.
			int fiscalNumber = PluginHelpers.TorvoNiaContext.GetFiscalNumber(chequeTask.OrderId);
			Log.Info(string.Format("Fiscal doc number for order {0} from DB: {1}", chequeTask.OrderId, fiscalNumber));
			Log.Info(string.Format("DoCheque fiscalNumber: {0}", fiscalNumber));
			return new CashRegisterResult(null, null, null, null, fiscalNumber, fiscalNumber, null, null, null, null, null);
		}

		public CashRegisterResult GetCashRegisterData()
		{
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
		{
			// When DoZReport is off in the configuration no request is sent; the result is empty
			// either way.
			if (TorvoNiaConfig.Instance.DoZReport)
			{
				Log.Info("DoZReport");
				DateTime now = DateTime.UtcNow;
				DateTime startDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
				DateTime endDate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
				DateTime sessionStartDateTime = CommonStorage.Instance.SessionStartDateTime;
				// Today's midnight computed above is replaced by the saved session start in UTC,
				// so the window runs from the last DoOpenSession, or the start of the day if none
				// was saved, up to now cut to whole seconds.
				startDate = sessionStartDateTime.ToUniversalTime();
				// Both bounds are ToUnixTime values multiplied by 1000. This request differs from
				// DoXReport's only in ReportType, 2 here and 1 there.
				PrintReportRequest printReportRequest = new PrintReportRequest
				{
					ReportType = 2,
					StartDate = startDate.ToUnixTime(false) * 1000L,
					EndDate = endDate.ToUnixTime(false) * 1000L,
					RequestNumber = GenerateRequestNumber(),
					CashierId = TorvoNiaConfig.Instance.CashierId
				};
				XzReport(printReportRequest);
			}
			else
			{
				Log.Info("Skip DoZReport");
			}
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
		{
			return new CashRegisterStatus();
		}

		public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
		{
			if (TorvoNiaConfig.Instance.DoXReport)
			{
				Log.Info("DoXReport");
				DateTime sessionStartDateTime = CommonStorage.Instance.SessionStartDateTime;
				DateTime now = DateTime.UtcNow;
				DateTime startDate = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
				DateTime endDate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
				// As in DoZReport, the saved session start replaces today's midnight as the start
				// of the window.
				startDate = sessionStartDateTime.ToUniversalTime();
				PrintReportRequest printReportRequest = new PrintReportRequest
				{
					ReportType = 1,
					StartDate = startDate.ToUnixTime(false) * 1000L,
					EndDate = endDate.ToUnixTime(false) * 1000L,
					RequestNumber = GenerateRequestNumber(),
					CashierId = TorvoNiaConfig.Instance.CashierId
				};
				XzReport(printReportRequest);
			}
			else
			{
				Log.Info("Skip DoXReport");
			}
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
		{
			// The local time of the opening is written to the file at once, so the X and Z report
			// windows still start here after a restart.
			CommonStorage.Instance.SessionStartDateTime = DateTime.Now;
			CommonStorage.Instance.Save();
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
		{
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
		{
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public void OpenDrawer(IUser cashier, IViewManager viewManager)
		{
		}

		public bool IsDrawerOpened()
		{
			return false;
		}

		public QueryInfoResult GetQueryInfo()
		{
			Log.Info("GetQueryInfo");
			QueryInfoResult result;
			try
			{
				// These command names must match the strings DirectIo compares; the second
				// argument is the caption staff see.
				List<SupportedCommand> supportedCommands = new List<SupportedCommand>();
				supportedCommands.Add(new SupportedCommand("DataSync", TorvoNiaLocalResources.DataSyncButton));
				supportedCommands.Add(new SupportedCommand("CloseTcp", "Close Connection"));
				supportedCommands.Add(new SupportedCommand("braratroCardAuth", "braratro Card Auth"));
				Log.Info("GetQueryInfo Ok");
				result = new QueryInfoResult(supportedCommands, false);
			}
			catch (Exception ex)
			{
				// Any failure is logged, then rethrown as a DeviceException that carries only the
				// message.
				LogException(ex, "GetQueryInfo");
				throw new DeviceException(ex.Message);
			}
			return result;
		}

		public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
		{
			DirectIoResult result = new DirectIoResult();
			PluginContext.Log.InfoFormat("Device: '{0} ({1})'. DirectIo.", DeviceName, DeviceId);
			Log.Info("DirectIo Command: " + task.Command.Name);
			try
			{
				// The three checks are separate ifs, not else-if; a name that matches none returns
				// the empty DirectIoResult made above.
				if (task.Command.Name.ToString() == "DataSync")
				{
					Log.Info("DirectIo Command :: " + task.Command.Name + " :: Data Sync)");
					TryDataSync();
					result = new DirectIoResult(new Brarovo.Front.Api.Data.Device.Results.Document(), TorvoNiaLocalResources.DataSyncOK);
				}
				if (task.Command.Name.ToString() == "CloseTcp")
				{
					Log.Info("DirectIo Command :: " + task.Command.Name);
					TryCloseTcp();
					result = new DirectIoResult(new Brarovo.Front.Api.Data.Device.Results.Document(), "Close TCP Finished");
				}
				if (task.Command.Name.ToString() == "braratroCardAuth")
				{
					Log.Info("DirectIo Command :: " + task.Command.Name);
					string token;
					// error keeps this text when braratroCard is not configured, because && then
					// skips getAccessToken; when getAccessToken runs, its out value replaces it.
					// Authorization also needs a non-empty token.
					string error = "braratroCard не настроен";
					bool authorized = TorvoNiaConfig.Instance.IsBraratroCardConfigured() && new braratroCardPackets().getAccessToken(out token, out error) && !string.IsNullOrEmpty(token);
					result = new DirectIoResult(new Brarovo.Front.Api.Data.Device.Results.Document(), authorized ? "braratroCard: авторизация выполнена" : "braratroCard: ошибка авторизации: " + error);
				}
			}
			catch (DeviceException ex)
			{
				// Only DeviceException is caught and rethrown with its message; other exceptions
				// leave DirectIo unchanged.
				LogException(ex, "DirectIo");
				throw new DeviceException(ex.Message);
			}
			return result;
		}

		public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
		{
			return new CashRegisterResult(null, null, null, null, null, null, null, null, null, null, null);
		}

		public void CustomerDisplayIdle(TimeSpan timeToIdle)
		{
		}

		public void CustomerDisplayText(CustomerDisplayTextTask task)
		{
		}

		/// <summary>
		/// Fixed capabilities; none of them depends on configuration or state.
		/// </summary>
		public CashRegisterDriverParameters GetCashRegisterDriverParameters()
		{
			return new CashRegisterDriverParameters
			{
				CanPrintText = true,
				CanPrintBarcode = true,
				CanPrintLogo = true,
				CanPrintQRCode = true,
				CanUseFontSizes = false,
				Font0Width = 44,
				Font1Width = 42,
				Font2Width = 22,
				IsCancellationSupported = false,
				ZeroCashOnClose = false,
				IsBillTaskSupported = true,
				IsRegisterStatusSupported = false,
				SupportsPayInAfterSessionClose = false,
				PrintNonFiscalPrepayCheque = false,
				IsCustomDuplicateCheckSupported = true
			};
		}

		public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{
		}

		public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
		{
		}

		private const decimal MaxReasonablePriceAdjustmentRatio = 0.25m;

		/// <summary>
		/// Midnight on 1 January 1970, marked DateTimeKind.Local rather than Utc.
		/// </summary>
		private static readonly DateTime BaseDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);

		/// <summary>
		/// Maps condition names to values read from an Orders row. Flags become 1 or 0, except
		/// lotteryCondition, which yields the bool Prize, and taxTypeCondition, which yields
		/// TaxType as stored. chequeTypeCondition ignores the row and reads the static
		/// isRefundCheque when the function is invoked, not when the dictionary is built.
		/// </summary>
		private static readonly Dictionary<string, Func<Orders, object>> TorvoNiaAttributes = new Dictionary<string, Func<Orders, object>>
		{
			{
				"lotteryCondition",
				item => item.Prize
			},
			{
				"taxTypeCondition",
				item => item.TaxType
			},
			{
				"chequeTypeCondition",
				_ => isRefundCheque ? 1 : 0
			},
			{
				"partnerTinRequested",
				item => item.PartnerTinRequested ? 1 : 0
			},
			{
				"verificationNumberCondition",
				item => (string.IsNullOrEmpty(item.VerificationNumber) ? 0 : 1)
			},
			{
				"rrnCondition",
				item => (string.IsNullOrEmpty(item.Rrn) ? 0 : 1)
			}
		};

		/// <summary>
		/// Column names, each with a CLR type and a default written as SQL text. The EditTimeStamp
		/// default is computed once, when the class is initialized, so it holds that moment, not
		/// the time any column is added.
		/// </summary>
		private static readonly Dictionary<string, ValueTuple<Type, string>> ExtendedFields = new Dictionary<string, ValueTuple<Type, string>>
		{
			{
				"IsPrepayment",
				(typeof(bool), "0")
			},
			{
				"CashSum",
				(typeof(decimal?), "0")
			},
			{
				"CardSum",
				(typeof(decimal?), "0")
			},
			{
				"braratroOrderNumber",
				(typeof(int?), "0")
			},
			{
				"EditTimeStamp",
				(typeof(long?), DateTime.UtcNow.ToUnixTime(false).ToString(CultureInfo.InvariantCulture))
			}
		};

		/// <summary>
		/// Builds a sample print document: two fixed lines, an f2 heading with the input count, one
		/// key=value line per input entry, then the same for output. A null dictionary counts as 0
		/// and adds no lines. Input {a: 1} with null output gives the two lines, "Input params
		/// (1):", "key=a value=1" and "Output Params (0):".
		/// </summary>
		internal static Brarovo.Front.Api.Data.Print.Document BuildParamsDocument(Dictionary<string, string> input, Dictionary<string, string> output)
		{
			XElement reportXml = new XElement("doc", new object[]
			{
				new XElement("f0", "This is example report text line 1"),
				new XElement("f0", "This is example report text line 2"),
				new XElement("f2", string.Format("Input params ({0}):", input?.Count ?? 0))
			});
			if (input != null)
			{
				foreach (KeyValuePair<string, string> paramInput in input)
				{
					reportXml.Add(new XElement("f0", "key=" + paramInput.Key + " value=" + paramInput.Value));
				}
			}
			reportXml.Add(new XElement("f2", string.Format("Output Params ({0}):", output?.Count ?? 0)));
			if (output != null)
			{
				foreach (KeyValuePair<string, string> paramOutput in output)
				{
					reportXml.Add(new XElement("f0", "key=" + paramOutput.Key + " value=" + paramOutput.Value));
				}
			}
			// The element becomes a Document through an explicit conversion from XElement.
			return (Brarovo.Front.Api.Data.Print.Document)reportXml;
		}

		/// <summary>
		/// A ChequeSale with the order item's id and cooking place fixed at construction and
		/// further fields set afterwards; the transfer type is always ChequeTransferType.None.
		/// </summary>
		private sealed class ChequeSaleEx : ChequeSale
		{
			public Guid OrderItemId { get; }

			public string UnitName { get; set; }

			public string FastCode { get; set; }

			public string CookingPlaceName { get; }

			public decimal DistributedNonFiscalPaymentSum { get; set; }

			public bool IsServiceItem { get; set; }

			public ChequeSaleEx(Guid orderItemId, string name, string code, decimal? price, decimal? amount, string guestName, int section, decimal? vat, decimal? discountSum, decimal? increaseSum, decimal? sum, string taxId, string cookingPlaceName) : base(name, code, price, amount, guestName, section, vat, discountSum, increaseSum, sum, taxId, ChequeTransferType.None)
			{
				OrderItemId = orderItemId;
				CookingPlaceName = cookingPlaceName;
			}
		}

		/// <summary>
		/// A per-item record that holds a ChequeSaleEx with the sums, department, codes and prices
		/// worked out for it.
		/// </summary>
		private sealed class SaleItemData
		{
			public ChequeSaleEx Source { get; set; }

			public decimal FiscalSum { get; set; }

			public decimal FullItemSum { get; set; }

			public int SaleDepartment { get; set; }

			public decimal ItemAmount { get; set; }

			public string SaleAdgCode { get; set; }

			public string ProductCode { get; set; }

			public decimal BasePrice { get; set; }

			public decimal KkmItemPrice { get; set; }

			public decimal OrderItemDiscountSum { get; set; }

			public decimal OrderItemSubchargeSum { get; set; }

			public bool IsSubchargeDish { get; set; }
		}
	}
}
