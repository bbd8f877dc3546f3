/*
 * Supplies a plugin's settings from a .NET client-settings file in the host's configs directory,
 * and prepares that file when the instance is built. The constructor runs three steps in a fixed
 * order. First it copies a template from beside the assembly into the configs directory and points
 * the AppDomain's configuration file at it. Then it migrates values from older file layouts into
 * that file. Last it merges the host's current payment types into the PaymentTypes setting;
 * migration leaves payment data in a static map that this merge reads. After that, each property
 * looks up the applicationSettings and userSettings sections on every access, turning missing or
 * unparsable values into 0, false, null or a fixed enum member.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.TorvoNia
{
	/// <summary>
	/// Reached mainly through Instance; the public constructor does all the file preparation, so
	/// every construction reads and may rewrite files on disk.
	/// </summary>
	public sealed class TorvoNiaConfig
	{
		/// <summary>
		/// Lazy with its default thread-safety mode runs the constructor once, on the first read of
		/// Instance, even with concurrent readers; that first read therefore pays for the whole
		/// preparation sequence.
		/// </summary>
		private static readonly Lazy<TorvoNiaConfig> instance = new Lazy<TorvoNiaConfig>(() => new TorvoNiaConfig());
		public static TorvoNiaConfig Instance => instance.Value;

		// Имя локального конфига плагина
		private const string LocalAppConfigFileName = "Brarovo.Front.Api.TorvoNia.dll.config";

		/// <summary>
		/// Returns null when the section, the setting or its value element is absent, when the text
		/// is blank, or when reading throws. For an Xml setting the child markup is returned, so
		/// &lt;value&gt;&lt;PaymentTypes /&gt;&lt;/value&gt; gives "&lt;PaymentTypes /&gt;"; other
		/// serializations give the element's text, so &lt;value&gt;8080&lt;/value&gt; gives "8080".
		/// </summary>
		private static string ReadSettingValue(ClientSettingsSection section, string name)
		{
			if (section == null)
			{
				return null;
			}

			// Robust: try different ways to extract raw value.
			// An Xml setting keeps its markup in ValueXml -> InnerXml,
			// a String setting its unescaped text in InnerText.
			try
			{
				var setting = section.Settings.Get(name);
				if (setting?.Value?.ValueXml == null)
				{
					return null;
				}
				// String settings get an empty string here, so the check below sends them to
				// InnerText, which returns entity-decoded text (&amp; comes back as &).
				var inner = setting.SerializeAs == SettingsSerializeAs.Xml ? setting.Value.ValueXml.InnerXml ?? string.Empty : string.Empty;
				// If inner is empty, fallback to InnerText of ValueXml
				if (string.IsNullOrWhiteSpace(inner))
				{
					var innerText = setting.Value.ValueXml.InnerText;
					return string.IsNullOrWhiteSpace(innerText) ? null : innerText;
				}
				return inner;
			}
			catch (Exception ex)
			{
				// Logging has its own try, so a failing logger cannot turn a failed read into an
				// exception; the caller gets null either way.
				try
				{
					PluginContext.Log?.Warn($"ReadSettingValue('{name}') failed: {ex.Message}");
				}
				catch { }
				return null;
			}
		}

		/// <summary>
		/// Looks the name up in applicationSettings first and then in userSettings of the same
		/// settings group, through the process-wide ConfigurationManager. It therefore reads
		/// whichever file APP_CONFIG_FILE named at the last reload. A value in applicationSettings
		/// wins even when userSettings also has one. Null or empty text in both sections, or any
		/// exception, gives null; exceptions are only logged.
		/// </summary>
		private static string GetAppSetting(string name)
		{
			try
			{
				var section = ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
				var raw = ReadSettingValue(section, name);
				if (!string.IsNullOrEmpty(raw))
				{
					return raw;
				}

				// Reached only when the applicationSettings value is null or empty.
				var userSection = ConfigurationManager.GetSection("userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
				raw = ReadSettingValue(userSection, name);
				if (!string.IsNullOrEmpty(raw))
				{
					return raw;
				}
			}
			catch (ConfigurationErrorsException cee)
			{
				try
				{
					PluginContext.Log?.Warn($"GetAppSetting('{name}') failed: configuration system not initialized.");
				}
				catch { }
			}
			catch (Exception ex)
			{
				try
				{
					PluginContext.Log?.Warn($"GetAppSetting('{name}') unexpected error: {ex.Message}");
				}
				catch { }
			}
			return null;
		}

		// Не выводим в лог значения секретных настроек
		private static string MaskIfSecret(string key, string value)
		{
			// The match is a case-insensitive substring test on the key. "KkmPassword",
			// "BraratroCardPassword" and "CashierPin" are masked, and so is any other key that
			// merely contains "pin", such as "Spinner".
			if (key != null &&
				(key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ||
				 key.IndexOf("Pin", StringComparison.OrdinalIgnoreCase) >= 0))
			{
				return "***";
			}
			return value;
		}

		// читаем из Plugin Settings
		public string Host => GetAppSetting("Host");

		/// <summary>
		/// Each of these properties calls GetAppSetting on every access and caches nothing, so the
		/// value follows the last configuration reload or section refresh. Integer settings fall
		/// back to 0 when missing or unparsable: "8080" gives 8080, while "80a" or a missing value
		/// gives 0.
		/// </summary>
		public int Port => int.TryParse(GetAppSetting("Port"), out var p) ? p : 0;

		public int CashierId => int.TryParse(GetAppSetting("CashierId"), out var c) ? c : 0;
		public string CashierPin => GetAppSetting("CashierPin");
		public string KkmPassword => GetAppSetting("KkmPassword");
		public int DefaultOperationTimeout => int.TryParse(GetAppSetting("DefaultOperationTimeout"), out var d) ? d : 0;
		public int KkmPaymentTimeout => int.TryParse(GetAppSetting("KkmPaymentTimeout"), out var kp) ? kp : 0;
		/// <summary>
		/// bool.TryParse accepts "true" and "false" in any letter case, so "True" gives true, while
		/// "1", "yes" or a missing value give false.
		/// </summary>
		public bool KkmRepeatRequest => bool.TryParse(GetAppSetting("KkmRepeatRequest"), out var k) && k;

		public bool UseDummy => bool.TryParse(GetAppSetting("UseDummy"), out var dm) && dm;
		public bool ExtraPrepayment => bool.TryParse(GetAppSetting("ExtraPrepayment"), out var e) && e;

		public string BraratroCardHost => GetAppSetting("BraratroCardHost");
		public string BraratroCardLogin => GetAppSetting("BraratroCardLogin");
		public string BraratroCardPassword => GetAppSetting("BraratroCardPassword");

		public string SubchargeAsDishName => GetAppSetting("SubchargeAsDishName");
		public string SubchargeAsDishUnit => GetAppSetting("SubchargeAsDishUnit");
		public string SubchargeAsDishCode => GetAppSetting("SubchargeAsDishCode");
		public string SubchargeAsDishAdgCode => GetAppSetting("SubchargeAsDishAdgCode");

		public bool AggregateSales => bool.TryParse(GetAppSetting("AggregateSales"), out var a) && a;
		public string AggregateSaleAdg => GetAppSetting("AggregateSaleAdg");
		public string AggregateSaleCode => GetAppSetting("AggregateSaleCode");
		public string AggregateSaleName => GetAppSetting("AggregateSaleName");
		public string AggregateSaleUnit => GetAppSetting("AggregateSaleUnit");

		public string DefaultAdg => GetAppSetting("DefaultAdg");

		public int AdgCodeFromProductCodeLength => int.TryParse(GetAppSetting("AdgCodeFromProductCodeLength"), out var pc) ? pc : 0;
		public int AdgCodeFromProductFastCodeLength => int.TryParse(GetAppSetting("AdgCodeFromProductFastCodeLength"), out var pf) ? pf : 0;
		public bool UseDiscountInKkm => bool.TryParse(GetAppSetting("UseDiscountInKkm"), out var d) && d;
		/// <summary>
		/// decimal.TryParse uses the current culture, so whether "0.2" or "0,2" parses depends on
		/// the machine's regional settings; a failed parse gives 0.
		/// </summary>
		public decimal VatRate => decimal.TryParse(GetAppSetting("VatRate"), out var v) ? v : 0m;
		public bool UseSubchargeAsDish => bool.TryParse(GetAppSetting("UseSubchargeAsDish"), out var s) && s;
		public bool C16CardIdTransfer => bool.TryParse(GetAppSetting("C16CardIdTransfer"), out var c) && c;
		public bool UseDepartmentFromKitchenName => bool.TryParse(GetAppSetting("UseDepartmentFromKitchenName"), out var d) && d;
		public int BackupDaysLimit => int.TryParse(GetAppSetting("BackupDaysLimit"), out var b) ? b : 0;
		public string BonusPaymentName => GetAppSetting("BonusPaymentName");
		public int CounterToRelogin => int.TryParse(GetAppSetting("CounterToRelogin"), out var c) ? c : 0;

		public bool DisableCashInOut => bool.TryParse(GetAppSetting("DisableCashInOut"), out var x) && x;
		public bool DoXReport => bool.TryParse(GetAppSetting("DoXReport"), out var x) && x;
		public bool DoZReport => bool.TryParse(GetAppSetting("DoZReport"), out var z) && z;
		public bool UseKitchenName => bool.TryParse(GetAppSetting("UseKitchenName"), out var k) && k;
		public bool UseDefaultAdg => bool.TryParse(GetAppSetting("UseDefaultAdg"), out var d) && d;

		public string LogLevelRaw => GetAppSetting("LogLevel");
		/// <summary>
		/// Parsed case-insensitively, so "debug" gives Debug, and a missing or unrecognised value
		/// gives Info. Enum.TryParse also accepts numeric text, so "3" gives Warn.
		/// </summary>
		public TorvoNiaLogLevel LogLevel =>
			Enum.TryParse<TorvoNiaLogLevel>(LogLevelRaw, true, out var l)
				? l
				: TorvoNiaLogLevel.Info;

		// Проверка — включён ли уровень лога с точки зрения конфига
		public bool IsLogEnabled(TorvoNiaLogLevel level)
		{
			// Off is the largest member, so without this check a query for level Off would pass
			// the comparison below; with it, a configured Off disables every level.
			if (LogLevel == TorvoNiaLogLevel.Off) return false;
			// Levels at or above the configured one pass. With Warn (3) configured, Info (2) is
			// rejected and Error (4) is accepted.
			return level >= LogLevel;
		}

		public string ModeRaw => GetAppSetting("Mode");
		/// <summary>
		/// Unlike LogLevel, this parse is case-sensitive: "enabled" falls back to Disabled, while
		/// "Enabled" or "1" gives Enabled.
		/// </summary>
		public TorvoNiaMode Mode =>
			Enum.TryParse<TorvoNiaMode>(ModeRaw, out var m)
				? m
				: TorvoNiaMode.Disabled;
		public int VersionMajor => int.TryParse(GetAppSetting("VersionMajor"), out var vm) ? vm : 0;
		public int VersionMinor => int.TryParse(GetAppSetting("VersionMinor"), out var vn) ? vn : 0;
		public int DebugMode => int.TryParse(GetAppSetting("DebugMode"), out var dm) ? dm : 0;
		/// <summary>
		/// The only string setting here that yields an empty string rather than null when absent.
		/// </summary>
		public string ServiceBonusProgram => GetAppSetting("ServiceBonusProgram") ?? string.Empty;

		/// <summary>
		/// Payment settings taken from older files during migration. Keys are trimmed, lower-cased
		/// id texts; each value is the raw UseExtPos and PaymentType text. It stays null when this
		/// process migrated no payment data, and ValidatePaymentTypes reads it to seed Items it has
		/// to add.
		/// </summary>
		private static Dictionary<string, Tuple<string, string>> migratedOldPaymentTypes = null;

		/// <summary>
		/// Returns the plugin's file path in the host's configs directory when that directory is
		/// known. Otherwise, or when asking for the directory throws (logged), it returns the
		/// AppDomain's own configuration file. The path is returned whether or not the file exists.
		/// </summary>
		private static string GetAppConfigPath()
		{
			try
			{
				var cfgDir = PluginContext.Integration.GetConfigsDirectoryPath();
				if (!string.IsNullOrWhiteSpace(cfgDir))
				{
					var newConfigPath = Path.Combine(cfgDir, LocalAppConfigFileName);
					return newConfigPath;
				}
			}
			catch (Exception ex)
			{
				try { PluginContext.Log?.InfoFormat("GetAppConfigPath failed: " + ex.Message); } catch { }
			}

			return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
		}

		/// <summary>
		/// Checks userSettings before applicationSettings, the reverse of GetAppSetting. Text
		/// forming one well-formed element comes back as that element. Other text, such as the
		/// siblings "&lt;a/&gt;&lt;b/&gt;" or the plain text "Hello", is wrapped, so the result is
		/// a &lt;root&gt; element holding it. If even the wrapped form fails, null is returned at
		/// once and applicationSettings is not consulted.
		/// </summary>
		public XmlNode BeforeCheque
		{
			get
			{
				try
				{
					var section = ConfigurationManager.GetSection("userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
					var raw = ReadSettingValue(section, "BeforeCheque");
					if (!string.IsNullOrWhiteSpace(raw))
					{
						try
						{
							var doc = new XmlDocument();
							doc.LoadXml(raw);
							return doc.DocumentElement;
						}
						catch (System.Xml.XmlException)
						{
							try
							{
								var wrapper = $"<root>{raw}</root>";
								var doc2 = new XmlDocument();
								doc2.LoadXml(wrapper);
								return doc2.DocumentElement;
							}
							catch (Exception ex)
							{
								try { PluginContext.Log?.Warn("BeforeCheque parse failed (userSettings): " + ex.Message); } catch { }
								return null;
							}
						}
					}

					// Reached only when the userSettings value is missing or blank.
					var appSection = ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
					raw = ReadSettingValue(appSection, "BeforeCheque");
					if (!string.IsNullOrWhiteSpace(raw))
					{
						try
						{
							var doc = new XmlDocument();
							doc.LoadXml(raw);
							return doc.DocumentElement;
						}
						catch (System.Xml.XmlException)
						{
							try
							{
								var wrapper = $"<root>{raw}</root>";
								var doc2 = new XmlDocument();
								doc2.LoadXml(wrapper);
								return doc2.DocumentElement;
							}
							catch (Exception ex)
							{
								try { PluginContext.Log?.Warn("BeforeCheque parse failed (applicationSettings): " + ex.Message); } catch { }
								return null;
							}
						}
					}
				}
				catch (ConfigurationErrorsException cee)
				{
					try { PluginContext.Log?.Warn("BeforeCheque requested but configuration not initialized."); } catch { }
				}
				catch (Exception ex)
				{
					try { PluginContext.Log?.Warn("BeforeCheque unexpected error: " + ex.Message); } catch { }
				}
				return null;
			}
		}

		/// <summary>
		/// Same lookup order, wrapping and failure handling as BeforeCheque, applied to the
		/// AfterCheque setting.
		/// </summary>
		public XmlNode AfterCheque
		{
			get
			{
				try
				{
					var section = ConfigurationManager.GetSection("userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
					var raw = ReadSettingValue(section, "AfterCheque");
					if (!string.IsNullOrWhiteSpace(raw))
					{
						try
						{
							var doc = new XmlDocument();
							doc.LoadXml(raw);
							return doc.DocumentElement;
						}
						catch (System.Xml.XmlException)
						{
							try
							{
								var wrapper = $"<root>{raw}</root>";
								var doc2 = new XmlDocument();
								doc2.LoadXml(wrapper);
								return doc2.DocumentElement;
							}
							catch (Exception ex)
							{
								try { PluginContext.Log?.Warn("AfterCheque parse failed (userSettings): " + ex.Message); } catch { }
								return null;
							}
						}
					}

					var appSection = ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
					raw = ReadSettingValue(appSection, "AfterCheque");
					if (!string.IsNullOrWhiteSpace(raw))
					{
						try
						{
							var doc = new XmlDocument();
							doc.LoadXml(raw);
							return doc.DocumentElement;
						}
						catch (System.Xml.XmlException)
						{
							try
							{
								var wrapper = $"<root>{raw}</root>";
								var doc2 = new XmlDocument();
								doc2.LoadXml(wrapper);
								return doc2.DocumentElement;
							}
							catch (Exception ex)
							{
								try { PluginContext.Log?.Warn("AfterCheque parse failed (applicationSettings): " + ex.Message); } catch { }
								return null;
							}
						}
					}
				}
				catch (ConfigurationErrorsException cee)
				{
					try { PluginContext.Log?.Warn("AfterCheque requested but configuration not initialized."); } catch { }
				}
				catch (Exception ex)
				{
					try { PluginContext.Log?.Warn("AfterCheque unexpected error: " + ex.Message); } catch { }
				}
				return null;
			}
		}

		// Простая структура для типов оплат
		public class PaymentTypeInfo
		{
			/// <summary>
			/// Parsed from the Item's Id text; Items whose Id is not a GUID produce no instance.
			/// </summary>
			public Guid Id { get; set; }
			public string Name { get; set; }
			/// <summary>
			/// True only when the UseExtPos text equals "true" ignoring case; missing or any other
			/// text gives false.
			/// </summary>
			public bool UseExtPos { get; set; }
			/// <summary>
			/// Raw PaymentType text of the Item, such as "paidAmount" or "paidAmountCard" as
			/// ValidatePaymentTypes writes them; null when the element is missing.
			/// </summary>
			public string PaymentType { get; set; }
		}

		// Берём только из userSettings, fallback — applicationSettings
		public List<PaymentTypeInfo> PaymentTypes
		{
			get
			{
				// A new list is built on every access. Items from applicationSettings are used
				// only when userSettings yields none, whether its setting is absent or unparsable
				// or has no Item with a valid GUID Id. The two sections are never merged.
				var list = new List<PaymentTypeInfo>();

				// userSettings
				var userSettings = ConfigurationManager.GetSection("userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
				if (userSettings != null)
				{
					var setting = userSettings.Settings.Get("PaymentTypes");
					if (setting != null)
					{
						// Try several ways to extract raw XML snippet
						if (setting.Value?.ValueXml != null)
						{
							try
							{
								// Only InnerXml is read here. A value stored as escaped text
								// (&lt;PaymentTypes /&gt;) makes LoadXml throw; the error is
								// logged and that section contributes no items.
								var innerXml = setting.Value.ValueXml.InnerXml;
								if (!string.IsNullOrWhiteSpace(innerXml))
								{
									var doc = new XmlDocument();
									doc.LoadXml(innerXml);
									// The absolute path requires the root element to be named
									// PaymentTypes; any other root yields no nodes.
									var nodes = doc.SelectNodes("/PaymentTypes/Item");
									if (nodes != null)
									{
										foreach (XmlNode item in nodes)
										{
											string idStr = item.SelectSingleNode("Id")?.InnerText;
											string name = item.SelectSingleNode("Name")?.InnerText;
											var useExtPosStr = item.SelectSingleNode("UseExtPos")?.InnerText;
											string type = item.SelectSingleNode("PaymentType")?.InnerText;
											// Items with a missing or non-GUID Id are skipped
											// without a log entry.
											if (Guid.TryParse(idStr, out var id))
											{
												list.Add(new PaymentTypeInfo
												{
													Id = id,
													Name = name,
													UseExtPos = string.Equals(useExtPosStr, "true", StringComparison.OrdinalIgnoreCase),
													PaymentType = type
												});
											}
										}
									}
								}
							}
							catch (Exception ex)
							{
								try { PluginContext.Log?.Warn("Failed to parse PaymentTypes from userSettings: " + ex.Message); } catch { }
							}
						}
					}
				}

				// Fallback: applicationSettings
				if (list.Count == 0)
				{
					// Reached only when userSettings produced no items.
					var appSettings = ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings") as ClientSettingsSection;
					if (appSettings != null)
					{
						var setting = appSettings.Settings.Get("PaymentTypes");
						if (setting != null)
						{
							if (setting.Value?.ValueXml != null)
							{
								try
								{
									var innerXml = setting.Value.ValueXml.InnerXml;
									if (!string.IsNullOrWhiteSpace(innerXml))
									{
										var doc = new XmlDocument();
										doc.LoadXml(innerXml);
										var nodes = doc.SelectNodes("/PaymentTypes/Item");
										if (nodes != null)
										{
											foreach (XmlNode item in nodes)
											{
												string idStr = item.SelectSingleNode("Id")?.InnerText;
												string name = item.SelectSingleNode("Name")?.InnerText;
												var useExtPosStr = item.SelectSingleNode("UseExtPos")?.InnerText;
												string type = item.SelectSingleNode("PaymentType")?.InnerText;
												if (Guid.TryParse(idStr, out var id))
												{
													list.Add(new PaymentTypeInfo
													{
														Id = id,
														Name = name,
														UseExtPos = string.Equals(useExtPosStr, "true", StringComparison.OrdinalIgnoreCase),
														PaymentType = type
													});
												}
											}
										}
									}
								}
								catch (Exception ex)
								{
									try { PluginContext.Log?.Warn("Failed to parse PaymentTypes from applicationSettings: " + ex.Message); } catch { }
								}
							}
						}
					}
				}

				return list;
			}
		}

		// Создаёт локальный конфиг в папке конфигов, если его нет
		public static void EnsureLocalConfigPresent()
		{
			try
			{
				var cfgDir = PluginContext.Integration.GetConfigsDirectoryPath();
				// Without a configs directory nothing changes, and the process keeps its default
				// configuration file.
				if (string.IsNullOrWhiteSpace(cfgDir)) return;

				var dest = Path.Combine(cfgDir, LocalAppConfigFileName);
				if (File.Exists(dest))
				{
					// Setting APP_CONFIG_FILE does not change what ConfigurationManager has
					// already loaded; the reload clears its cached state so the next GetSection
					// reads this file.
					AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", dest);
					ReloadConfigurationManager();
					return;
				}

				// The template is looked for beside the plugin assembly under the same file name.
				// If it is missing, a warning is logged and APP_CONFIG_FILE is left unchanged.
				var assemblyPath = typeof(TorvoNiaConfig).Assembly.Location;
				var assemblyFolder = Path.GetDirectoryName(assemblyPath);
				var embeddedCandidate = Path.Combine(assemblyFolder, LocalAppConfigFileName);
				if (!File.Exists(embeddedCandidate))
				{
					PluginContext.Log?.Warn($"Default config not found at: {embeddedCandidate}");
					return;
				}

				// CreateDirectory does nothing when the directory already exists; the template is
				// then copied in unchanged.
				Directory.CreateDirectory(cfgDir);
				File.Copy(embeddedCandidate, dest, true);
				PluginContext.Log?.Info($"Created default TorvoNia config: {dest}");

				AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", dest);
				ReloadConfigurationManager();
			}
			catch (Exception ex)
			{
				// Any failure, including IO errors during the copy, is logged and swallowed, so
				// the constructor goes on to migration.
				PluginContext.Log?.Error($"EnsureLocalConfigPresent: {ex}");
			}
		}

		// Миграция старого config (TorvoNia.front.config.xml) в XML-формат
		public static void MigrateOldConfigIfNeeded()
		{
			// локальный helper: заменяет значение существующей <setting name="X"><value> ... raw XML ... </value></setting>
			void SetSetting(ClientSettingsSection section, string settingName, string innerXml)
			{
				// Updates only settings the section already defines, so a key missing from the
				// template is dropped. A null section makes the call do nothing.
				if (section == null) return;

				var existing = section.Settings.Get(settingName);

				if (existing == null)
				{
					// The skip is logged only when the configured level is Trace or Debug. That
					// level is read from the process-wide configuration, not from the section
					// being edited.
					var configuredLevel = Enum.TryParse<TorvoNiaLogLevel>(GetAppSetting("LogLevel"), true, out var lvl) ? lvl : TorvoNiaLogLevel.Info;
					if (configuredLevel != TorvoNiaLogLevel.Off && configuredLevel <= TorvoNiaLogLevel.Debug)
					{
						if (PluginContext.Log != null)
						{
							PluginHelpers.Debug(PluginContext.Log, $"Setting '{settingName}' not present in this config section - skipped.");
						}
					}
					return;
				}

				if (existing.Value == null)
				{
					// A setting without a value element gets an empty one, so ValueXml can be
					// assigned below.
					existing.Value = new SettingValueElement();
				}

				var doc2 = new XmlDocument();
				var newValue = doc2.CreateElement("value");
				try
				{
					// InnerXml keeps markup as child elements. Text that is not a well-formed
					// fragment, such as "a < b", throws and goes through InnerText instead, which
					// escapes it to "a &lt; b" in the file.
					newValue.InnerXml = innerXml ?? string.Empty;
				}
				catch
				{
					newValue.InnerText = innerXml ?? string.Empty;
				}

				existing.Value.ValueXml = newValue;
			}

			// Migration works in two stages on one mapped configuration. First, if the plugin's
			// own file still has the older flat layout, it is backed up, replaced by the template,
			// and its values are written into the template. Second, if a separate old file exists,
			// its values are written into the same configuration and the file is renamed to .bak.
			// Both stages add payment data to migratedOldPaymentTypes. Any exception ends the
			// whole method and is logged.
			try
			{
				var cfgDir = PluginContext.Integration.GetConfigsDirectoryPath();
				if (string.IsNullOrWhiteSpace(cfgDir)) return;

				var oldPath = Path.Combine(cfgDir, $"TorvoNia.front.config.xml");
				var newPath = Path.Combine(cfgDir, LocalAppConfigFileName);

				// === Detect & convert if someone accidentally wrote the OLD XML format into the NEW config ===
				var newPathExists = File.Exists(newPath);
				// Both stay null unless the plugin's file is found in the older layout. When set,
				// they carry the values lifted from that file across its replacement by the
				// template.
				Dictionary<string, Tuple<string,string>> legacyNewConfigPaymentMap = null;
				List<KeyValuePair<string, string>> legacyNewConfigSettings = null; // список ключей/значений для переноса из новых конфигов
				if (newPathExists)
				{
					try
					{
						var testDoc = new XmlDocument();
						testDoc.Load(newPath);
						var legacyRoot = testDoc.DocumentElement;
						// The file counts as the older layout when its root has any of these three
						// children. A settings file in the current layout keeps its settings
						// inside configuration sections instead, so it is left alone.
						if (legacyRoot != null && (legacyRoot.SelectSingleNode("paymentTypeInfos") != null || legacyRoot.SelectSingleNode("ConnectionSettings") != null || legacyRoot.SelectSingleNode("PaymentTypes") != null))
						{
							PluginContext.Log?.Info("Detected legacy-format config at new config path; will extract values and recreate new config from template.");

							// Extract paymentTypeInfos <add id="GUID" useExtPos="..." paymentType="..."/>
							var payments2 = new Dictionary<string, Tuple<string,string>>(StringComparer.OrdinalIgnoreCase);
							var legacySettings = new List<KeyValuePair<string, string>>();
							var payInfos2 = legacyRoot.SelectSingleNode("paymentTypeInfos");
							if (payInfos2 != null)
							{
								// Keys are trimmed, lower-cased id texts, and the dictionary also
								// ignores case. PaymentTypes/Item entries are read after
								// paymentTypeInfos/add entries, so for a repeated id the Item
								// values win.
								var addsList = payInfos2.SelectNodes("add");
								var adds = addsList != null ? addsList.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
								foreach (XmlElement e in adds)
								{
									var idv = e.GetAttribute("id");
									if (string.IsNullOrWhiteSpace(idv)) continue;
									var key = idv.Trim().ToLowerInvariant();
									var use = e.GetAttribute("useExtPos") ?? "";
									var ptype = e.GetAttribute("paymentType") ?? "";
									payments2[key] = Tuple.Create(use, ptype);
									PluginContext.Log?.Info($"Legacy new-config (v2) paymentTypeInfos read: {idv} useExtPos='{use}' paymentType='{ptype}'");
								}
							}
							// Also check PaymentTypes in this new-format file
							var paymentTypesNode2 = legacyRoot.SelectSingleNode("PaymentTypes");
							if (paymentTypesNode2 != null)
							{
								var items = paymentTypesNode2.SelectNodes("Item");
								var itemList = items != null ? items.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
								foreach (XmlElement it in itemList)
								{
									var idn = it["Id"]?.InnerText;
									if (string.IsNullOrWhiteSpace(idn)) continue;
									var key = idn.Trim().ToLowerInvariant();
									var useVal = it["UseExtPos"]?.InnerText ?? "";
									var ptypeVal = it["PaymentType"]?.InnerText ?? "";
									payments2[key] = Tuple.Create(useVal, ptypeVal);
									PluginContext.Log?.Info($"Legacy new-config (v1) PaymentType read: {idn} UseExtPos='{useVal}' PaymentType='{ptypeVal}'");
								}
							}

							// Extract ConnectionSettings/BraratroCardSettings/SubchargeSettings/AggregateSettings/AdditionalSettings
							foreach (var sectionName in new[] {"ConnectionSettings","BraratroCardSettings","SubchargeSettings","AggregateSettings","AdditionalSettings"})
							{
								var sect = legacyRoot.SelectSingleNode(sectionName) as XmlElement;
								if (sect == null) continue;
								var addsList2 = sect.SelectNodes("add");
								var adds2 = addsList2 != null ? addsList2.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
								foreach (XmlElement e in adds2)
								{
									// Each <add> is read as key/value, falling back to the id and
									// name attributes: <add id="Port" name="8080"/> becomes
									// ("Port","8080"). Blank keys are dropped. Sections are read
									// in the listed order and duplicates are kept, so a later
									// entry for a key is applied after an earlier one.
									var key = e.HasAttribute("key") ? e.GetAttribute("key") : e.GetAttribute("id");
									var val = e.HasAttribute("value") ? e.GetAttribute("value") : e.GetAttribute("name");
									if (!string.IsNullOrWhiteSpace(key))
									{
										legacySettings.Add(new KeyValuePair<string, string>(key, val));
										PluginContext.Log?.Info($"Legacy new-config setting read: section='{sectionName}' key='{key}' value='{MaskIfSecret(key, val)}'");
									}
								}
							}

							// Extract BeforeCheque & AfterCheque (to migrate them into the new template)
							var beforeNode = legacyRoot.SelectSingleNode("BeforeCheque") as XmlElement;
							if (beforeNode != null)
							{
								// InnerXml keeps nested markup, so the setting later receives the
								// same elements rather than flattened text.
								legacySettings.Add(new KeyValuePair<string, string>("BeforeCheque", beforeNode.InnerXml ?? string.Empty));
								PluginContext.Log?.Info("Legacy new-config BeforeCheque extracted for migration.");
							}
							var afterNode = legacyRoot.SelectSingleNode("AfterCheque") as XmlElement;
							if (afterNode != null)
							{
								legacySettings.Add(new KeyValuePair<string, string>("AfterCheque", afterNode.InnerXml ?? string.Empty));
								PluginContext.Log?.Info("Legacy new-config AfterCheque extracted for migration.");
							}

							// backup legacy new-format file (move to backup)
							var backupName = newPath + ".legacy.bak";
							// An earlier backup with the same name is replaced. After the move,
							// newPath has no file until the template or skeleton below is written
							// there.
							if (File.Exists(backupName)) File.Delete(backupName);
							File.Move(newPath, backupName);
							PluginContext.Log?.Info($"Backed up legacy new-config to: {backupName}");

							// write fresh template into newPath (overwrite)
							var embedded2 = Path.Combine(Path.GetDirectoryName(typeof(TorvoNiaConfig).Assembly.Location), LocalAppConfigFileName);
							if (File.Exists(embedded2))
							{
								File.Copy(embedded2, newPath, true);
								PluginContext.Log?.Info($"Recreated new config from template: {newPath}");
							}
							else
							{
								// Minimal file whose settings group holds only PaymentTypes,
								// BeforeCheque and AfterCheque, so SetSetting later updates those
								// three and skips every other extracted key. PaymentTypes is
								// stored as escaped text, which ValidatePaymentTypes reads through
								// its InnerText fallback.
								const string fallback = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <applicationSettings>\r\n    <Brarovo.Front.Api.TorvoNia.Properties.Settings>\r\n      <setting name=\"PaymentTypes\" serializeAs=\"Xml\">\r\n        <value>&lt;PaymentTypes /&gt;</value>\r\n      </setting>\r\n      <setting name=\"BeforeCheque\" serializeAs=\"Xml\">\r\n        <value></value>\r\n      </setting>\r\n      <setting name=\"AfterCheque\" serializeAs=\"Xml\">\r\n        <value></value>\r\n      </setting>\r\n    </Brarovo.Front.Api.TorvoNia.Properties.Settings>\r\n  </applicationSettings>\r\n</configuration>";
								File.WriteAllText(newPath, fallback);
								PluginContext.Log?.Warn("Default template not found; wrote minimal skeleton to " + newPath);
							}

							// сохраняем извлечённые значения для применения к новому шаблону
							if (payments2.Count > 0)
							{
								// Empty extractions leave the fields null, so the apply steps
								// below are skipped.
								legacyNewConfigPaymentMap = payments2;
							}

							if (legacySettings.Count > 0)
							{
								legacyNewConfigSettings = legacySettings;
							}
						}
					}
					catch (Exception ex)
					{
						// A failure anywhere in this probe, even after the backup move, is only
						// logged; the method then opens whatever is at newPath.
						PluginContext.Log?.Warn("Failed to probe/convert existing new-config: " + ex.Message);
					}
				}

				// Open config (either the new newPath just created or the legacy-skeleton)
				var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = newPath };
				Configuration cfg;
				try
				{
					// The file is opened directly by path, independent of APP_CONFIG_FILE. Changes
					// go to this Configuration object and reach disk only on Save. An open error
					// is logged and rethrown to the outer catch, which ends the migration.
					cfg = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
				}
				catch (ConfigurationErrorsException cee)
				{
					PluginContext.Log?.Error($"Failed to open mapped configuration '{newPath}': {cee.Message}");
					throw;
				}

				var appSectionName = "applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings";
				var userSectionName = "userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings";
				var appSection = cfg.GetSection(appSectionName) as ClientSettingsSection;
				var userSection = cfg.GetSection(userSectionName) as ClientSettingsSection;
				// With both sections missing the method returns before saving and before it looks
				// for the old file.
				if (appSection == null && userSection == null)
				{
					PluginContext.Log?.Warn($"Settings sections not found in {newPath}");
					return;
				}

				// If we parsed legacy new-format earlier, apply everything to the freshly created config (userSettings preferred)
				if (legacyNewConfigSettings != null && legacyNewConfigSettings.Count > 0)
				{
					foreach (var kv in legacyNewConfigSettings)
					{
						// userSettings is used when it already defines the key. Otherwise the
						// value goes to applicationSettings, where SetSetting also skips it if the
						// key is absent.
						if (userSection?.Settings.Get(kv.Key) != null)
							SetSetting(userSection, kv.Key, kv.Value);
						else
							SetSetting(appSection, kv.Key, kv.Value);

						// Логируем (аккуратно: значение может быть длинным)
						var displayValue = kv.Value ?? string.Empty;
						// The log text is flattened to one line and cut to 200 characters plus
						// "..."; secret keys are still masked by name.
						displayValue = displayValue.Replace("\r", "").Replace("\n", " ");
						if (displayValue.Length > 200) displayValue = displayValue.Substring(0, 200) + "...";
						PluginContext.Log?.Info($"Applied legacy new-config setting to new template: key='{kv.Key}' value='{MaskIfSecret(kv.Key, displayValue)}'");
					}
				}

				if (legacyNewConfigPaymentMap != null && legacyNewConfigPaymentMap.Count > 0)
				{
					// build PaymentTypes into userSection as Xml (add without Name - Name will be synced later)
					var newDoc = new XmlDocument();
					// Names are left blank; ValidatePaymentTypes fills them from the host's
					// payment types when the Ids match. Ids are written as the lower-cased keys.
					var rootEl = newDoc.CreateElement("PaymentTypes");
					newDoc.AppendChild(rootEl);
					foreach (var kv in legacyNewConfigPaymentMap)
					{
						var guidStr = kv.Key;
						var item = newDoc.CreateElement("Item");
						XmlElement Make(string n, string v) { var x = newDoc.CreateElement(n); x.InnerText = v ?? ""; return x; }
						item.AppendChild(Make("Id", guidStr));
						item.AppendChild(Make("Name", ""));
						item.AppendChild(Make("UseExtPos", kv.Value.Item1));
						item.AppendChild(Make("PaymentType", kv.Value.Item2));
						rootEl.AppendChild(item);
					}

					var generated = rootEl.OuterXml ?? string.Empty;
					if (userSection?.Settings.Get("PaymentTypes") != null)
						SetSetting(userSection, "PaymentTypes", generated);
					else
						SetSetting(appSection, "PaymentTypes", generated);

					// persist to static field so ValidatePaymentTypes (later invoked) sees it
					if (migratedOldPaymentTypes == null) migratedOldPaymentTypes = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
					foreach (var payment in legacyNewConfigPaymentMap)
					{
						// The same entries go into the static map, so ValidatePaymentTypes can
						// reuse them for types it has to add.
						migratedOldPaymentTypes[payment.Key] = payment.Value;
					}

					PluginContext.Log?.Info($"Applied legacy PaymentTypes from new-config into template, items={rootEl.SelectNodes("Item")?.Count ?? 0}");
				}

				// Modified mode writes only changed parts. Refreshing both section names makes the
				// next ConfigurationManager read of these sections fetch them from its current
				// file again.
				cfg.Save(ConfigurationSaveMode.Modified);
				try { ConfigurationManager.RefreshSection(appSectionName); } catch { }
				try { ConfigurationManager.RefreshSection(userSectionName); } catch { }

			  // If old-style file doesn't exist, migration of legacy old file is finished.
			  if (!File.Exists(oldPath))
			  {
				  // Without the old file, migration stops here. This is the usual path once an
				  // earlier run has renamed that file to .bak.
				  PluginContext.Log?.Info("No TorvoNia.front.config.xml found; migration done from legacy new-config (if any).");
				  return;
			  }

			  // --- Below: original migration from the old old-style config (TorvoNia.front.config.xml) ---
			  var doc = new XmlDocument();
			  // Load throws on malformed XML. The outer catch then ends the method, so nothing
			  // below runs and the old file stays for the next start.
			  doc.Load(oldPath);

				var root = doc.DocumentElement;
				if (root == null) return;

				// Version 2 is chosen only when paymentTypeInfos exists; any other file, with or
				// without PaymentTypes, is treated as version 1.
				int version = 1;
				if (root.SelectSingleNode("paymentTypeInfos") != null)
				{
					version = 2;
				}
				else if (root.SelectSingleNode("PaymentTypes") != null)
				{
					version = 1;
				}

				PluginContext.Log?.Info($"MigrateOldConfigIfNeeded: detected old config version {version} (TorvoNia.front.config.xml)");

				// Extract PaymentTypes from this old-style file (so they can be applied later)
				try
				{
					// Entries are merged into migratedOldPaymentTypes and overwrite any entry with
					// the same id, such as one taken from the plugin's file in the first stage. A
					// failure here is logged and does not stop the settings copy below.
					var payments = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
					if (version == 1)
					{
						var payNode = root.SelectSingleNode("PaymentTypes");
						if (payNode != null)
						{
							var items = payNode.SelectNodes("Item");
							var itemList = items != null ? items.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
							foreach (XmlElement item in itemList)
							{
								var itemId = item["Id"]?.InnerText;
								if (string.IsNullOrWhiteSpace(itemId)) continue;
								var key = itemId.Trim().ToLowerInvariant();
								var useVal = item["UseExtPos"]?.InnerText ?? "";
								var ptypeVal = item["PaymentType"]?.InnerText ?? "";
								payments[key] = Tuple.Create(useVal, ptypeVal);
								PluginContext.Log?.Info($"Old-config (v1) PaymentType loaded for migration: {itemId} UseExtPos='{useVal}' PaymentType='{ptypeVal}'");
							}
						}
					}
					else // version 2
					{
						var payInfos2 = root.SelectSingleNode("paymentTypeInfos");
						if (payInfos2 != null)
						{
							var addsList = payInfos2.SelectNodes("add");
							var adds = addsList != null ? addsList.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
							foreach (XmlElement e in adds)
							{
								var idv = e.GetAttribute("id");
								if (string.IsNullOrWhiteSpace(idv)) continue;
								var key = idv.Trim().ToLowerInvariant();
								var use = e.GetAttribute("useExtPos") ?? "";
								var ptype = e.GetAttribute("paymentType") ?? "";
								payments[key] = Tuple.Create(use, ptype);
								PluginContext.Log?.Info($"Old-config (v2) paymentTypeInfos loaded for migration: {idv} useExtPos='{use}' paymentType='{ptype}'");
							}
						}
					}

					if (payments.Count > 0)
					{
						if (migratedOldPaymentTypes == null) migratedOldPaymentTypes = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);
						foreach (var kv in payments) migratedOldPaymentTypes[kv.Key] = kv.Value;
					}
				}
				catch (Exception exPay)
				{
					PluginContext.Log?.Warn("Failed to extract PaymentTypes from TorvoNia.front.config.xml: " + exPay.Message);
				}

				// Each remaining element child of the root becomes one setting named after the
				// element, or several settings named after its <add> keys.
				foreach (XmlNode node in root.ChildNodes)
				{
					if (node.NodeType != XmlNodeType.Element) continue;
					var name = node.Name;

					// skip legacy paymentTypes nodes here if present
					if (name == "PaymentTypes" || name == "paymentTypeInfos") continue;

					// если это BeforeCheque или AfterCheque — переносим с полным XML (не как плоский текст)
					if (name == "BeforeCheque" || name == "AfterCheque")
					{
						var innerXmlPreserve = node.InnerXml ?? string.Empty;
						if (userSection?.Settings.Get(name) != null)
						{
							SetSetting(userSection, name, innerXmlPreserve);
						}
						else
						{
							SetSetting(appSection, name, innerXmlPreserve);
						}

						PluginContext.Log?.Info($"Migrated legacy '{name}' into settings (preserved XML).");
						continue;
					}

					// --- If node has <add> children (key/value style), migrate preserving them so we can map connection keys ---
					if ((root.SelectSingleNode("paymentTypeInfos") != null || node.SelectSingleNode("add") != null))
					{
						// In a version 2 file every remaining element enters this branch, but only
						// elements that actually have <add> children are handled here. The others
						// fall through to the plain copy below.
						var addsList = (node as XmlElement)?.SelectNodes("add");
						if (addsList != null && addsList.Count > 0)
						{
							foreach (XmlElement e in addsList.Cast<XmlElement>())
							{
								// Same key/value and id/name fallback as in the first stage; blank
								// keys are skipped.
								var k = e.HasAttribute("key") ? e.GetAttribute("key") : e.GetAttribute("id");
								var vVal = e.HasAttribute("value") ? e.GetAttribute("value") : e.GetAttribute("name");
								if (string.IsNullOrWhiteSpace(k)) continue;
								if (userSection?.Settings.Get(k) != null)
								{
									SetSetting(userSection, k, vVal);
								}
								else
								{
									SetSetting(appSection, k, vVal);
								}
								PluginContext.Log?.Info($"Migrated setting from old file: section='{name}' key='{k}' value='{MaskIfSecret(k, vVal)}'");
							}
							continue; // we handled this node via add entries
						}
					}

					// Для остальных — сохраняем innerXml (если это плоский текст внутри <Node>text</Node> —
					// innerXml будет равен этому тексту; если там XML — сохранится XML).
					var innerXml = node.InnerXml ?? string.Empty;
					// For example, <Port>8080</Port> sets the Port setting to "8080", provided the
					// template defines Port.
					if (userSection?.Settings.Get(name) != null)
					{
						SetSetting(userSection, name, innerXml);
					}
					else
					{
						SetSetting(appSection, name, innerXml);
					}
				}

				
				// --- after copying generic nodes ---
				var payInfos = root.SelectSingleNode("paymentTypeInfos");
				// Unlike the first stage, this copy keeps the name attribute as Name and writes
				// the id attribute as found, without trimming or lower-casing. It replaces any
				// PaymentTypes value written by the first stage.
				if (payInfos != null)
				{
					var doc2 = new XmlDocument();
					var newRoot = doc2.CreateElement("PaymentTypes");
					doc2.AppendChild(newRoot);

					var addsList = payInfos.SelectNodes("add");
					var adds = addsList != null ? addsList.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
					foreach (XmlElement add in adds)
					{
						var id = add.GetAttribute("id") ?? "";
						var nameAttr = add.GetAttribute("name") ?? "";
						var useExtPos = add.GetAttribute("useExtPos") ?? "";
						var paymentType = add.GetAttribute("paymentType") ?? "";

						var itemEl = doc2.CreateElement("Item");
						XmlElement Make(string n, string v) { var x = doc2.CreateElement(n); x.InnerText = v ?? ""; return x; }
						itemEl.AppendChild(Make("Id", id));
						itemEl.AppendChild(Make("Name", nameAttr));
						itemEl.AppendChild(Make("UseExtPos", useExtPos));
						itemEl.AppendChild(Make("PaymentType", paymentType));
						newRoot.AppendChild(itemEl);
					}

					var generated = newRoot.OuterXml ?? string.Empty;
					if (userSection?.Settings.Get("PaymentTypes") != null)
						SetSetting(userSection, "PaymentTypes", generated);
					else
						SetSetting(appSection, "PaymentTypes", generated);

					PluginContext.Log?.Info($"Migrated paymentTypeInfos (from TorvoNia.front.config.xml) into PaymentTypes element, items={newRoot.SelectNodes("Item")?.Count ?? 0}");
				}

				// Save and refresh
				cfg.Save(ConfigurationSaveMode.Modified);
				try { ConfigurationManager.RefreshSection(appSectionName); } catch { }
				try { ConfigurationManager.RefreshSection(userSectionName); } catch { }

				// move legacy old config file out of the way
				var backupOld = oldPath + ".bak";
				// Renaming the old file marks this migration as done: the next start finds no old
				// file and returns early above.
				if (File.Exists(backupOld)) File.Delete(backupOld);
				File.Move(oldPath, backupOld);
				PluginContext.Log?.Info("TorvoNia.old config (TorvoNia.front.config.xml) migrated successfully.");

				// Перезагружаем внутреннюю кэш-структуру ConfigurationManager
				ReloadConfigurationManager();
			}
			catch (Exception ex)
			{
				// Logged with the full exception; the constructor then continues with
				// ValidatePaymentTypes.
				PluginContext.Log?.Error($"MigrateOldConfigIfNeeded failed: {ex}");
			}
		}

		/// <summary>
		/// Merges the host's current payment types into the PaymentTypes setting of the plugin's
		/// file and saves it. Matching Items get their Name refreshed and unknown types get a new
		/// Item. Items for types the host no longer reports are kept unchanged. UseExtPos and
		/// PaymentType of existing Items are never rewritten, so edits in the file survive
		/// restarts. There is no catch here, so an exception from the host call, the open or the
		/// save leaves the constructor with that exception.
		/// </summary>
		private void ValidatePaymentTypes()
		{
			// Получаем актуальные PaymentTypes из системы Brarovo.Front
			var paymentTypes = PluginContext.Operations.GetPaymentTypes();

			// Открываем локальный конфиг плагина
			var fileMap = new ExeConfigurationFileMap
			{
				ExeConfigFilename = GetAppConfigPath()
			};

			// The path comes from GetAppConfigPath, so it can be the AppDomain's own configuration
			// file. A missing file is recreated from the template when one exists; copy errors are
			// ignored.
			var localConfigPath = fileMap.ExeConfigFilename;
			if (!File.Exists(localConfigPath))
			{
				// Если по каким-то причинам файла нет — создаём из встроенного
				try
				{
					var embedded = Path.Combine(Path.GetDirectoryName(typeof(TorvoNiaConfig).Assembly.Location), LocalAppConfigFileName);
					if (File.Exists(embedded))
					{
						File.Copy(embedded, localConfigPath, true);
					}
				}
				catch { }
			}

			var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

			// Вернулись к использованию name="PaymentTypes" — читаем/пишем в user/application sections
			var appSectionName = "applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings";
			var userSectionName = "userSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings";
			var appSection = config.GetSection(appSectionName) as ClientSettingsSection;
			var userSection = config.GetSection(userSectionName) as ClientSettingsSection;

			// Определяем, куда писать: если в userSection уже есть PaymentTypes — писать туда, иначе если в appSection — туда, иначе создаём в userSection (fallback в app)
			ClientSettingsSection paymentSection = null;
			// The target is an existing PaymentTypes in userSettings, else an existing one in
			// applicationSettings, else a new Xml setting in userSettings, or in
			// applicationSettings when userSettings is missing. The fallback skeleton, for
			// example, defines it only in applicationSettings, so that section is updated.
			if (userSection != null && userSection.Settings.Get("PaymentTypes") != null)
			{
				paymentSection = userSection;
			}
			else if (appSection != null && appSection.Settings.Get("PaymentTypes") != null)
			{
				paymentSection = appSection;
			}
			else
			{
				// создаём в userSection если доступен иначе в appSection
				paymentSection = userSection ?? appSection;
				if (paymentSection == null)
				{
					PluginContext.Log?.Warn("Settings sections not found — cannot update PaymentTypes");
					return;
				}

				var newSetting = new SettingElement("PaymentTypes", SettingsSerializeAs.Xml) { Value = new SettingValueElement() };
				paymentSection.Settings.Add(newSetting);
			}

			// Теперь получаем setting
			var currentSetting = paymentSection.Settings.Get("PaymentTypes");
			if (currentSetting == null)
			{
				PluginContext.Log?.Warn("Setting PaymentTypes not found even after creation.");
				return;
			}

			// Получаем миграцию из старого конфига (если была)
			var oldTypes = migratedOldPaymentTypes ?? new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);

			// При отсутствии в памяти попробуем считать легаси-мигрированные типы прямо из TorvoNia.front.config.xml
			if (migratedOldPaymentTypes == null)
			{
				// Used only when this process stored no migrated payment data. The old file is
				// read directly if it still exists. Only its PaymentTypes/Item form is understood,
				// and the results go into the local map, not the static field.
				try
				{
					var cfgDir = PluginContext.Integration.GetConfigsDirectoryPath();
					if (!string.IsNullOrWhiteSpace(cfgDir))
					{
						var oldPath = Path.Combine(cfgDir, $"TorvoNia.front.config.xml");
						if (File.Exists(oldPath))
						{
							var oldDoc = new XmlDocument();
							oldDoc.Load(oldPath);

							var payNode = oldDoc.DocumentElement?.SelectSingleNode("PaymentTypes");
							if (payNode != null)
							{
								var items = payNode.SelectNodes("Item");
								var itemList = items != null ? items.Cast<XmlElement>() : Enumerable.Empty<XmlElement>();
								foreach (XmlElement item in itemList)
								{
									var idv = item["Id"]?.InnerText;
									if (string.IsNullOrWhiteSpace(idv)) continue;
									var key = idv.Trim().ToLowerInvariant();
									var useVal = item["UseExtPos"]?.InnerText ?? "";
									var ptypeVal = item["PaymentType"]?.InnerText ?? "";
									oldTypes[key] = Tuple.Create(useVal, ptypeVal);
									PluginContext.Log?.Info($"Legacy old-config PaymentType read: {idv} UseExtPos='{useVal}' PaymentType='{ptypeVal}'");
								}
							}
						}
					}
				}
				catch (Exception exLeg)
				{
					PluginContext.Log?.Warn("Failed to read legacy old PaymentTypes: " + exLeg.Message);
				}
			}

			// Deserialize existing setting value (single <value> containing inner xml)
			var existingDoc = new XmlDocument();
			XmlElement existingRoot = null;

			if (currentSetting.Value?.ValueXml != null)
			{
				try
				{
					// Two storage forms are accepted. Child markup loads directly. Escaped text
					// such as <value>&lt;PaymentTypes /&gt;</value> has the InnerXml
					// "&lt;PaymentTypes /&gt;", which is not a document, so the catch loads the
					// InnerText "<PaymentTypes />". Text that fails both ways ends the method
					// without saving; blank text gives a new empty root.
					existingDoc.LoadXml(currentSetting.Value.ValueXml.InnerXml);
					existingRoot = existingDoc.DocumentElement;
				}
				catch
				{
					existingDoc = new XmlDocument();
					// значение, сохранённое экранированным текстом
					var text = currentSetting.Value.ValueXml.InnerText;
					if (!string.IsNullOrWhiteSpace(text))
					{
						try
						{
							existingDoc.LoadXml(text);
							existingRoot = existingDoc.DocumentElement;
						}
						catch (Exception ex)
						{
							PluginContext.Log?.Warn("PaymentTypes setting is not valid XML, left unchanged: " + ex.Message);
							return;
						}
					}
				}
			}

			if (existingRoot == null)
			{
				// The root is created in existingDoc, so Items built by Make below belong to the
				// same document.
				existingRoot = existingDoc.CreateElement("PaymentTypes");
				existingDoc.AppendChild(existingRoot);
			}
			else
			{
				// After loading existingRoot — diagnostic dump of "<Id> Name='...'" for requests that exist in config:
				var itemsList = existingRoot.SelectNodes("Item");
				if (itemsList != null)
				{
					foreach (XmlElement itemEl in itemsList.Cast<XmlElement>())
					{
						var idVal = itemEl["Id"]?.InnerText ?? "<no-id>";
						var nameVal = itemEl["Name"]?.InnerText ?? "<no-name>";
						var useVal = itemEl["UseExtPos"]?.InnerText ?? "<no-UseExtPos>";
						var ptypeVal = itemEl["PaymentType"]?.InnerText ?? "<no-PaymentType>";
						PluginContext.Log?.Info($"PaymentType found in config: {idVal} Name='{nameVal}' UseExtPos='{useVal}' PaymentType='{ptypeVal}'");
					}
				}
			}

			// Индекс по Id -> элемент (ищем Item -> Id совпадения)
			var indexById = existingRoot.SelectNodes("Item")
				.Cast<XmlElement>()
				.GroupBy(item => (item["Id"]?.InnerText ?? string.Empty).Trim().ToLowerInvariant())
				.ToDictionary(group => group.Key, group => group.First());

			Func<string, string, XmlElement> Make = (n, v) =>
			{
				var el = existingDoc.CreateElement(n);
				el.InnerText = v ?? "";
				return el;
			};

			// Обновляем/добавляем
			foreach (var pt in paymentTypes)
			{
				var guidStr = pt.Id.ToString();
				// Config Ids are indexed trimmed and lower-cased, and Guid.ToString formats the
				// host GUID in lower case, so an Id written in upper case in the file still
				// matches. When the file repeats an Id, only the first Item is updated; Items
				// without an Id share the empty key and never match.
				var guidKey = guidStr.Trim().ToLowerInvariant();

				if (indexById.TryGetValue(guidKey, out var existing))
				{
					// Сравниваем Name и, при необходимости, обновляем
					var nameNode = existing["Name"];
					if (nameNode == null)
					{
						nameNode = existingDoc.CreateElement("Name");
						existing.AppendChild(nameNode);
					}

					// Only Name is taken from the host. An Item whose Name differs from the host's
					// current name is rewritten and the change is logged; an Item without a Name
					// element gets one first.
					if (nameNode.InnerText != pt.Name)
					{
						PluginContext.Log?.Info($"PaymentType '{guidStr}' name updated: '{nameNode.InnerText}' → '{pt.Name}'");
						nameNode.InnerText = pt.Name;
					}

					// НЕ ДЕЛАЕМ перезапись полей UseExtPos и PaymentType — значения должны "переноситься" при апдейтах
				}
				else
				{
					// Добавляем новый Item
					var item = existingDoc.CreateElement("Item");

					// Если был старый конфиг с теми же настройками — используем их (карта по id, регистр игнорируется)
					string useExtPos = null;
					string paymentType = null;
					// Values come from the migrated map when it has this id; blank or missing
					// parts then fall back to the defaults below.
					if (oldTypes.TryGetValue(guidKey, out var old))
					{
						useExtPos = old.Item1;
						paymentType = old.Item2;
					}

					// безопасное значение по умолчанию, если в старом конфиге пусто
					if (string.IsNullOrWhiteSpace(useExtPos)) useExtPos = "true";
					if (string.IsNullOrWhiteSpace(paymentType))
					{
						paymentType = pt.Kind == PaymentTypeKind.Cash
							? "paidAmount"
							: (pt.Kind == PaymentTypeKind.Card ? "paidAmountCard" : "paidAmountCard");
					}

					item.AppendChild(Make("Id", guidStr));
					item.AppendChild(Make("Name", pt.Name));
					item.AppendChild(Make("UseExtPos", useExtPos));
					item.AppendChild(Make("PaymentType", paymentType));

					existingRoot.AppendChild(item);

					// Диагностический лог: что именно добавили
					if (oldTypes.ContainsKey(guidKey))
					{
						PluginContext.Log?.Info($"PaymentType added (from old config): {guidStr} ({pt.Name}), UseExtPos='{useExtPos}', PaymentType='{paymentType}'. Xml: {item.OuterXml}");
					}
					else
					{
						PluginContext.Log?.Info($"PaymentType added: {guidStr} ({pt.Name}), UseExtPos='{useExtPos}', PaymentType='{paymentType}'. Xml: {item.OuterXml}");
					}
				}
			}

			// Записываем обратно innerXml в <value>
			var wrapperDoc = new XmlDocument();
			var valueEl = wrapperDoc.CreateElement("value");
			// The root is stored as child markup of a fresh <value>, so a value read in
			// escaped-text form is written back in markup form.
			valueEl.InnerXml = existingRoot.OuterXml;

			currentSetting.Value.ValueXml = valueEl;

			// Save into the corresponding section we saved into
			config.Save(ConfigurationSaveMode.Modified);
			// The save goes to the mapped file; the refresh and the reload make
			// ConfigurationManager read it again on its next use.
			try { ConfigurationManager.RefreshSection(appSectionName); } catch { }
			try { ConfigurationManager.RefreshSection(userSectionName); } catch { }

			// Перезагружаем внутреннюю кэш-структуру ConfigurationManager
			ReloadConfigurationManager();

			PluginContext.Log?.Info("PaymentTypes updated (with ID matching logic).");
		}

		/// <summary>
		/// Resets two private static fields of ConfigurationManager through reflection, so its next
		/// use initializes again and reads the file APP_CONFIG_FILE currently names. If either
		/// field is not found on the running framework, GetField returns null and that reset is
		/// skipped without error.
		/// </summary>
		private static void ReloadConfigurationManager()
		{
			var fieldInfo = typeof(ConfigurationManager).GetField("s_initState", BindingFlags.Static | BindingFlags.NonPublic);
			fieldInfo?.SetValue(null, 0);

			fieldInfo = typeof(ConfigurationManager).GetField("s_configSystem", BindingFlags.Static | BindingFlags.NonPublic);
			fieldInfo?.SetValue(null, null);
		}

		public bool IsConfigured()
		{
			// True only when Port parses to a positive number and Host, CashierPin and KkmPassword
			// are non-empty. Each property reads the configuration again on this call.
			return
				Port > 0 &&
				!string.IsNullOrEmpty(Host) &&
				!string.IsNullOrEmpty(CashierPin) &&
				!string.IsNullOrEmpty(KkmPassword);
		}

		public bool IsBraratroCardConfigured()
		{
			// True only when all three BraratroCard settings are non-empty; like IsConfigured,
			// each property reads the configuration again.
			return
				!string.IsNullOrEmpty(BraratroCardHost) &&
				!string.IsNullOrEmpty(BraratroCardLogin) &&
				!string.IsNullOrEmpty(BraratroCardPassword);
		}

		/// <summary>
		/// The order matters. The first step points the process configuration at the plugin's file.
		/// The second fills migratedOldPaymentTypes, which the third uses when adding payment
		/// types. Because the constructor is public, a direct call runs all three steps again
		/// alongside the Lazy instance.
		/// </summary>
		public TorvoNiaConfig()
		{
			// Инициализируем конфигурацию из локальных настроек
			EnsureLocalConfigPresent();
			MigrateOldConfigIfNeeded();
			ValidatePaymentTypes();
		}

		// ===== Log level / mode =====

		public enum TorvoNiaLogLevel
		{
			/// <summary>
			/// IsLogEnabled and the migration's debug check compare these members by numeric value,
			/// so any new member has to keep this ascending order.
			/// </summary>
			Trace = 0,
			Debug = 1,
			Info = 2,
			Warn = 3,
			Error = 4,
			Fatal = 5,
			Off = 6
		}

		public enum TorvoNiaMode
		{
			/// <summary>
			/// Returned by the Mode property when the setting is missing or is neither an exact
			/// member name nor a number.
			/// </summary>
			Disabled = 0,
			Enabled = 1,
			Manual = 2,
			EnabledWithINN = 3
		}
	}
}
