/*
 * Handles the connection and session side of talking to the register over TCP, plus helpers for
 * receipt templates and product codes. Every operation is serialized, sent on a new TCP
 * connection, answered by one length-prefixed packet and deserialized with the same key:
 * ExecuteOperation → CreateClientAndWriteRequest → ReadResponsePacket/ReadExact. Login and
 * password-level operations are keyed with kkmPasswordHash, while sale, refund and receipt info
 * use the session key that login obtains. ExecuteOperationAndLoginIfNeeded reacts to certain
 * device error codes by dropping the session and logging in again, or by running data sync, and
 * then repeats the operation once. Shared state is sessionKey, requestNumber, departments and
 * dataSyncAttempts, and dataSyncAttempts is only touched under gate.
 */
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;
using Brarovo.Front.Api.TorvoNia.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Brarovo.Front.Api.TorvoNia {
	public sealed partial class TorvoNiaProcessor : IChequeTaskProcessor, ICashRegister, IDevice, IDisposable {
		/// <summary>
		/// Returns true at once when a session key is already held, so a login happens only after
		/// the key has been cleared. Otherwise it sends a login keyed with the password hash and
		/// decodes the returned Base64 key. A decode or device failure is logged and swallowed, so
		/// the result only tells whether sessionKey ended up set.
		/// </summary>
		Boolean TryLoginIfNeeded(Int32 cashier, String pin) {
			if(sessionKey != null) {
				return true;
			}
			var loginRequest = new LoginRequest {
				KkmPassword = TorvoNiaConfig.Instance.KkmPassword,
				CashierId = cashier,
				Pin = pin
			};
			try {
				var response = Login(loginRequest);
				sessionKey = Convert.FromBase64String(response.SessionKey);
				// Request numbers restart at zero for every new session; GenerateRequestNumber
				// hands them out from here.
				requestNumber = 0;
				Log.InfoFormat("Device protocol version {0}.{1}, program version {2}.{3}.{4}", response.ProtocolVersionHi, response.ProtocolVersionLo,
					response.ProgramVersionHi, response.ProgramVersionLo, response.ProgramVersionBuild);
			} catch(FormatException ex) {
				Log.ErrorFormat("Failed to decode session key from Base64 string with error: {0}", ex.Message);
			} catch(DeviceException) {
				Log.ErrorFormat("Failed to login");
			}
			return sessionKey != null;
		}
		/// <summary>
		/// Throwing form of TryLoginIfNeeded with the configured cashier and pin, for callers that
		/// cannot go on without a session.
		/// </summary>
		void LoginIfNeeded()
		{
			if(!TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin)) {
				throw new DeviceException(TorvoNiaLocalResources.LoginError);
			}
		}


		/// <summary>
		/// Repeats data sync while the device answers with code 155, up to MaxDataSyncAttempts
		/// tries, 500 ms apart. When the limit is reached it logs and returns normally, so the
		/// caller still goes on to its own retry. Any other DeviceException propagates unchanged,
		/// and other exceptions reset the counter first.
		/// </summary>
		void TryDataSync() {
			lock(gate) {
				if(disposed) return;
				// A negative counter is clamped to zero before the loop starts counting.
				if(dataSyncAttempts < 0) dataSyncAttempts = 0;
			}

			while(true) {
				try {
					var request = new DataSyncRequest {
						RequestNumber = GenerateRequestNumber()
					};

					// Calls ExecuteOperation directly, because the login wrapper answers 155 by
					// calling TryDataSync and would recurse back into this method.
					ExecuteOperation<DataSyncRequest, TorvoNiaDataSyncResponse>(request, TorvoNiaOperationCodes.DataSync, kkmPasswordHash);

					lock(gate) {
						dataSyncAttempts = 0;
					}

					Log.Info("DataSync: synchronization completed successfully");
					break; // успех — выходим
				} catch(DeviceException ex) {
					if(ex.InternalErrorCode != 155) {
						throw;
					}
					lock(gate) {
						dataSyncAttempts++;
					}

					var curAttempt = 0;
					lock(gate) {
						curAttempt = dataSyncAttempts;
					}

					Log.Warn($"Error Code (155) Data Sync is needed. Attempt {curAttempt}/{MaxDataSyncAttempts}");

					// Example: with MaxDataSyncAttempts of 3, the third consecutive 155 makes
					// curAttempt 3. The loop then stops without a further sleep and leaves the
					// counter at zero for the next call.
					if(curAttempt >= MaxDataSyncAttempts) {
						try { Log.Error("Синхронизация данных неуспешна: " + ex.Message); } catch { }
						lock(gate) {
							dataSyncAttempts = 0;
						}
						break; // прекращаем попытки
					}

					try { Thread.Sleep(500); } catch { }
					// loop -> retry
				} catch(Exception) {
					// общая ошибка — сбросим счётчик и пробросим наружу
					lock(gate) {
						dataSyncAttempts = 0;
					}
					throw;
				}
			}
		}
		/// <summary>
		/// Any DeviceException from the close request is logged at info level and swallowed, so the
		/// relogin that follows it in the error handling still runs.
		/// </summary>
		void TryCloseTcp() {
			var closeRequest = new CloseConnectionRequest();
			try {
				CloseTcp(closeRequest);
			} catch(DeviceException ex) {
				Log.InfoFormat("CloseTcp: {0}", ex.Message);
			}
		}
		/// <summary>
		/// Keyed with the password hash because no session key exists yet. It bypasses the relogin
		/// wrapper, so a failed login never triggers another login.
		/// </summary>
		LoginResponse Login(LoginRequest request) {
			return ExecuteOperation<LoginRequest, LoginResponse>(request, TorvoNiaOperationCodes.Login, kkmPasswordHash);
		}
		void TryGetStatus() {
			try {
				GetStatus();
			} catch(DeviceException) {
				Log.ErrorFormat("Failed to get status");
			}
		}

		/// <summary>
		/// Queries status with the register password and rebuilds departments as a map from
		/// department id to tax type. Duplicate department ids would make ToDictionary throw
		/// ArgumentException.
		/// </summary>
		void GetStatus() {
			var statusRequest = new TorvoNiaStatusRequest {
				KkmPassword = TorvoNiaConfig.Instance.KkmPassword
			};
			var response = ExecuteOperationAndLoginIfNeeded<TorvoNiaStatusRequest, TorvoNiaStatusResponse>(
				statusRequest, TorvoNiaOperationCodes.GetStatus, kkmPasswordHash);
			departments = response.Departments.ToDictionary(item => item.Id, item => item.TaxType);
			foreach(var item in response.Departments) {
				Log.InfoFormat("Department id={0}, taxType={1}", item.Id, item.TaxType);
			}
		}
		/// <summary>
		/// Sends the same status request and refreshes departments exactly as GetStatus does.
		/// </summary>
		void GetStatusInfo() {
			var statusRequest = new TorvoNiaStatusRequest {
				KkmPassword = TorvoNiaConfig.Instance.KkmPassword
			};
			var response = ExecuteOperationAndLoginIfNeeded<TorvoNiaStatusRequest, TorvoNiaStatusResponse>(
				statusRequest, TorvoNiaOperationCodes.GetStatus, kkmPasswordHash);
			departments = response.Departments.ToDictionary(item => item.Id, item => item.TaxType);
			foreach(var item in response.Departments) {
				Log.InfoFormat("Department id={0}, taxType={1}", item.Id, item.TaxType);
			}
		}
		/// <summary>
		/// Sends a logout only while a session key exists. Error 102 is logged as a session that is
		/// already gone, and other device errors are logged without being thrown. The key is
		/// cleared in finally in every case, so the next session operation logs in again.
		/// </summary>
		void TryLogoutIfNeeded() {
			if(sessionKey == null) {
				return;
			}
			try {
				var logoutRequest = new LogoutRequest {
					RequestNumber = GenerateRequestNumber()
				};
				Logout(logoutRequest);
			} catch(DeviceException ex) {
				if(ex.InternalErrorCode == 102L) {
					Log.Info("TryLogoutIfNeeded skipped: session is already invalid or closed.");
				} else {
					Log.InfoFormat("LogOut exception: {0}", ex);
				}
			} finally {
				sessionKey = null;
			}
		}
		/// <summary>
		/// Same steps as TryLogoutIfNeeded, differing only in the log text.
		/// </summary>
		void ForceLogout() {
			if(sessionKey == null) {
				return;
			}
			try {
				var logoutRequest = new LogoutRequest {
					RequestNumber = GenerateRequestNumber()
				};
				Logout(logoutRequest);
			} catch(DeviceException ex) {
				if(ex.InternalErrorCode == 102L) {
					Log.Info("ForceLogout skipped: session is already invalid or closed.");
				} else {
					Log.InfoFormat("LogOut exception: {0}", ex);
				}
			} finally {
				sessionKey = null;
			}
		}

		/// <summary>
		/// CallerMemberName fills methodName with the calling member's name, so each log entry is
		/// prefixed by its caller.
		/// </summary>
		void LogException(Exception ex, [CallerMemberName] String methodName = null) {
			PluginContext.Log.Error(methodName + " fault", ex);
		}

		/// <summary>
		/// Keyed with the session key. It only writes the request, through the one-type-parameter
		/// ExecuteOperation, and does not wait for an answer.
		/// </summary>
		void Logout(LogoutRequest request) {
			if(sessionKey == null) {
				throw new DeviceException(TorvoNiaLocalResources.LoginError);
			}

			ExecuteOperation<LogoutRequest>(request, TorvoNiaOperationCodes.Logout, sessionKey);
		}
		/// <summary>
		/// Sale, Refund and GetReceiptInfo pass the session key, while the other wrappers pass
		/// kkmPasswordHash. After a relogin the retry swaps in the fresh session key for the
		/// non-password operations.
		/// </summary>
		TorvoNiaSaleResponse Sale(TorvoNiaSaleRequest request) {
			return ExecuteOperationAndLoginIfNeeded<TorvoNiaSaleRequest, TorvoNiaSaleResponse>(request, 
				TorvoNiaOperationCodes.Sale, sessionKey);
		}
		TorvoNiaRefundResponse Refund(RefundRequest request) {
			return ExecuteOperationAndLoginIfNeeded<RefundRequest, TorvoNiaRefundResponse>(request, 
				TorvoNiaOperationCodes.Refund, sessionKey);
		}
		PrintReportResponse XzReport(PrintReportRequest request) {
			return ExecuteOperationAndLoginIfNeeded<PrintReportRequest, PrintReportResponse>(request, 
				TorvoNiaOperationCodes.PrintReport, kkmPasswordHash);
		}
		TorvoNiaResponsePacket CashInOut(CashInOutRequest request) {
			return ExecuteOperationAndLoginIfNeeded<CashInOutRequest, TorvoNiaResponsePacket>(request, 
				TorvoNiaOperationCodes.CashInOut, kkmPasswordHash);
		}
		TorvoNiaDataSyncResponse DataSync(DataSyncRequest request) {
			return ExecuteOperationAndLoginIfNeeded<DataSyncRequest, TorvoNiaDataSyncResponse>(request, 
				TorvoNiaOperationCodes.DataSync, kkmPasswordHash);
		}
		CloseConnectionResponse CloseTcp(CloseConnectionRequest request) {
			return ExecuteOperationAndLoginIfNeeded<CloseConnectionRequest, CloseConnectionResponse>(request, 
				TorvoNiaOperationCodes.Logout, kkmPasswordHash);
		}
		ReceiptInfoResponse GetReceiptInfo(ReceiptInfoRequest request) {
			return ExecuteOperationAndLoginIfNeeded<ReceiptInfoRequest, ReceiptInfoResponse>(request, 
				TorvoNiaOperationCodes.GetReceiptInfo, sessionKey);
		}
		ValidateEmarkResponse ValidateEmark(ValidateEmarkRequest request) {
			return ExecuteOperationAndLoginIfNeeded<ValidateEmarkRequest, ValidateEmarkResponse>(request, 
				TorvoNiaOperationCodes.ValidateEmark, kkmPasswordHash);
		}

		/// <summary>
		/// Writes the packet and disposes the client at once without reading a reply. Connect and
		/// write failures still surface as DeviceException from CreateClientAndWriteRequest.
		/// </summary>
		static void ExecuteOperation<TRequest>(TRequest request, TorvoNiaOperationCodes operationCode, Byte[] key) where TRequest : class {
			using(CreateClientAndWriteRequest(request, operationCode, key)) {
				// Only writing request
			}
		}

		/// <summary>
		/// Runs the operation once. On codes 101, 102, 105 or 500 it clears the session key and
		/// logs in again, closing the connection first for all but 105. On 155 it runs data sync
		/// instead. Any other code is rethrown as a new DeviceException built from the message
		/// alone. A successful first attempt returns directly; the second run below happens only
		/// after a handled code.
		/// </summary>
		TResult ExecuteOperationAndLoginIfNeeded<TRequest, TResult>(TRequest request, TorvoNiaOperationCodes operationCode, Byte[] key)
			where TRequest : class where TResult : TorvoNiaResponsePacket {
			try {
				return ExecuteOperation<TRequest, TResult>(request, operationCode, key);
			} catch(DeviceException ex) {
				if(ex.InternalErrorCode == 102L) {
					Log.Warn("Error (102) :: Session key is invalid or expired. Starting new session");
					sessionKey = null;
					TryCloseTcp();
					TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
				}


				else if(ex.InternalErrorCode == 105L) {
					Log.Warn("JSON format error");
					sessionKey = null;
					TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);

				}


				else if(ex.InternalErrorCode == 101L) {
					Log.Warn("Error (101) :: Session key error. Try to get new key");
					sessionKey = null;
					TryCloseTcp();
					TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
				}

				else if(ex.InternalErrorCode == 105L) {
					Log.Warn("Error (105) :: JSON operation Error");
					sessionKey = null;
					TryCloseTcp();
					TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
				}

				else if(ex.InternalErrorCode == 500L) {
					Log.Warn("Error (500) :: Generic Error");
					sessionKey = null;
					TryCloseTcp();
					TryLoginIfNeeded(TorvoNiaConfig.Instance.CashierId, TorvoNiaConfig.Instance.CashierPin);
				} else if(ex.InternalErrorCode == 155L) {
					Log.Warn("Error Code (155) Data Sync is needed");

					TryDataSync();
				} else {
					throw new DeviceException(ex.Message);
				}
			}
			try {
				// Keeps the key when it is the password hash; otherwise it uses sessionKey as it
				// is now rather than the stale key passed in. Example: Sale sent with key K1 gets
				// 102, relogin stores K2, and this retry encrypts with K2.
				return ExecuteOperation<TRequest, TResult>(request, operationCode, key == kkmPasswordHash ? key : sessionKey);
			} catch(DeviceException ex2) {
				throw new DeviceException(ex2.Message);
			}
		}

		/// <summary>
		/// Each attempt opens its own connection, writes the request, reads one packet and
		/// deserializes it with the same key. Sale and refund get two attempts when
		/// KkmRepeatRequest is on, and everything else gets one. A retry resends the same request
		/// object, so its request number stays unchanged.
		/// </summary>
		static TResult ExecuteOperation<TRequest, TResult>(TRequest request, TorvoNiaOperationCodes operationCode, Byte[] key)
			where TRequest : class where TResult : TorvoNiaResponsePacket {
			// Определяем флаги
			var useExtPos = false;
			if(request is TorvoNiaSaleRequest sr) {
				useExtPos = sr.UseExtPos;
			}

			var isSaleLike = (request is TorvoNiaSaleRequest) || (request is RefundRequest);
			var repeat = isSaleLike && TorvoNiaConfig.Instance.KkmRepeatRequest;
			var maxAttempts = repeat ? 2 : 1;

			for(var attempt = 1; attempt <= maxAttempts; attempt++) {
				TcpClient tcpClient = null;
				try {
					using(tcpClient = CreateClientAndWriteRequest(request, operationCode, key)) {

						if(request.ToString().Contains("CloseConnectionRequest")) {
							tcpClient.Close();
							Log.Warn("Connection Close");
							throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
						}

						var networkStream = tcpClient.GetStream();
						// Sale requests without an external POS wait KkmPaymentTimeout; all other
						// requests wait DefaultOperationTimeout.
						networkStream.ReadTimeout = GetOperationTimeout(typeof(TRequest), useExtPos);

						// попытка прочитать ответ
						try {
							var responsePacket = ReadResponsePacket(networkStream);
							var response = TorvoNiaSerializer.Deserialize<TResult>(responsePacket, key);
							return response;
						} catch(Exception ex) {
							// Если это сетевое исключение — пробуем retry (если есть)
							if(IsNetworkException(ex)) {
								Log.ErrorFormat("Connection error (attempt {0}/{1}): {2}", attempt, maxAttempts, ex.Message);
								// safe close and optional retry
								try { tcpClient?.Close(); } catch { }
								if(attempt < maxAttempts) {
									// DO NOT increment request.RequestNumber here.
									// Retry with the same sequence number (request as-is).
									Log.Info("Network error on read — will retry same request WITHOUT incrementing seq (KkmRepeatRequest enabled).");
									try { Thread.Sleep(200); } catch { }
									continue; // retry same request.RequestNumber
								} else {
									throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
								}
							} else {
								// не сетевое — пробрасываем дальше
								throw;
							}
						}
					}
				} catch(DeviceException dex) {
					// Если DeviceException по сети — retry (attempt-based), иначе — пробрасываем
					if(IsNetworkException(dex) || dex.Message == TorvoNiaLocalResources.ConnectionError) {
						// Connect and write failures from CreateClientAndWriteRequest arrive here
						// carrying the ConnectionError message, so they are retried on the same
						// terms as read failures. Example: a sale with KkmRepeatRequest on times
						// out on connect; attempt 1 sleeps 200 ms and tries again, and a second
						// failure throws ConnectionError.
						Log.ErrorFormat("DeviceException on attempt {0}/{1}: {2}", attempt, maxAttempts, dex.Message);
						if(attempt < maxAttempts && repeat) {
							// DO NOT increment request.RequestNumber here.
							Log.Info("Will retry operation (network/device error) without changing request seq.");
							try { Thread.Sleep(200); } catch { }
							continue; // retry same request.RequestNumber
						} else {
							throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
						}
					} else {
						throw;
					}
				}
			}

			// Сюда попадём только если все попытки исчерпаны
			throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
		}

		/// <summary>
		/// Serializes before connecting, so serializer errors never open a socket. It connects with
		/// a DefaultOperationTimeout limit, writes the whole packet and returns the open client,
		/// which the caller must dispose. On failure the client is closed. Network exceptions
		/// become ConnectionError, and anything else is rethrown as is, including the
		/// connect-timeout DeviceException.
		/// </summary>
		static TcpClient CreateClientAndWriteRequest<TRequest>(TRequest request, TorvoNiaOperationCodes operationCode, Byte[] key) where TRequest : class {
			TcpClient tcpClient = null;
			try {
				// For a close request it returns an already closed client and sends nothing.
				if(request.ToString().Contains("CloseConnectionRequest")) {

					tcpClient = new TcpClient();
					Log.Warn("Connection Close");
					tcpClient.Close();
				} else {

					var requestPacket = TorvoNiaSerializer.Serialize(request, operationCode, key);
				

					tcpClient = new TcpClient();
					var connectResult = tcpClient.BeginConnect(TorvoNiaConfig.Instance.Host, TorvoNiaConfig.Instance.Port, null, null);
					// WaitOne returns false when the timeout passes. Connected is checked too,
					// because a refused connection also completes the wait.
					if(!connectResult.AsyncWaitHandle.WaitOne(TorvoNiaConfig.Instance.DefaultOperationTimeout) || !tcpClient.Connected) {
						Log.Error("Failed to connect to host");
						throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
					}
					var networkStream = tcpClient.GetStream();
					networkStream.Write(requestPacket, 0, requestPacket.Length);
				}
				return tcpClient;
			} catch(Exception ex) {
				tcpClient?.Close();
				if(!IsNetworkException(ex)) {
					throw;
				}
				Log.ErrorFormat("Connection error: {0}", ex.Message);
				throw new DeviceException(TorvoNiaLocalResources.ConnectionError);
			}
		}

		/// <summary>
		/// Reads the fixed header of MinResponseLength bytes and takes header bytes 7 and 8 as a
		/// big-endian 16-bit payload length. It then reads exactly that many more bytes and returns
		/// header plus payload as one array. Example: bytes 0x01 0x2C are reversed on a
		/// little-endian machine and give 300, so the total is MinResponseLength + 300.
		/// </summary>
		static Byte[] ReadResponsePacket(NetworkStream networkStream) {
			if(networkStream == null) {
				throw new ArgumentNullException(nameof(networkStream));
			}
			var header = ReadExact(networkStream, TorvoNiaSerializer.MinResponseLength);
			var bytes = header.Skip(7).Take(2).ToArray();

			if(BitConverter.IsLittleEndian) {
				Array.Reverse(bytes);
			}
			// Parsed as Int16, so a length field above 32767 comes out negative and is rejected
			// here.
			var payloadLength = BitConverter.ToInt16(bytes, 0);
			if(payloadLength < 0) {
				throw new DeviceException(TorvoNiaLocalResources.IncorrectResponseError);
			}
			var totalLength = TorvoNiaSerializer.MinResponseLength + payloadLength;
			// The total is bounded by MaxPacketSize before the payload buffer is allocated.
			if(totalLength > MaxPacketSize) {
				Log.ErrorFormat("Incorrect response packet length: {0}, max allowed: {1}", totalLength, MaxPacketSize);
				throw new DeviceException(TorvoNiaLocalResources.IncorrectResponseError);
			}
			if(payloadLength == 0) {
				return header;
			}
			var payload = ReadExact(networkStream, payloadLength);
			var packet = new Byte[totalLength];
			Buffer.BlockCopy(header, 0, packet, 0, header.Length);
			Buffer.BlockCopy(payload, 0, packet, header.Length, payload.Length);
			return packet;
		}

		/// <summary>
		/// Loops because Stream.Read may return fewer bytes than asked. A return of 0 means the
		/// peer closed and is reported as NoResponseError. A read timeout surfaces as IOException,
		/// which the callers treat as a network error.
		/// </summary>
		static Byte[] ReadExact(Stream stream, Int32 length) {
			if(stream == null) {
				throw new ArgumentNullException(nameof(stream));
			}
			if(length < 0) {
				throw new ArgumentOutOfRangeException(nameof(length));
			}
			var buffer = new Byte[length];
			var totalRead = 0;
			while(totalRead < length) {
				var read = stream.Read(buffer, totalRead, length - totalRead);
				if(read <= 0) {
					Log.ErrorFormat("Connection closed while reading response. Read {0} of {1} byte(s).", totalRead, length);
					throw new DeviceException(TorvoNiaLocalResources.NoResponseError);
				}
				totalRead += read;
			}
			return buffer;
		}

		static XmlAttribute AttributeByName(XmlNode node, String attributeName) {
			// Nodes without an attribute collection, such as text nodes, yield null.
			return node.Attributes?[attributeName];
		}

		/// <summary>
		/// True only when the attribute is present and its value differs from obj's string,
		/// ignoring case. A missing attribute counts as a match, and obj must be non-null.
		/// </summary>
		static Boolean AttributeExistsAndNotEquals(XmlNode node, String attributeName, Object obj) {
			var attributeByName = AttributeByName(node, attributeName);
			return attributeByName != null && !String.Equals(attributeByName.Value, obj.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Walks the template's children recursively. A child whose conditional attribute, keyed by
		/// TorvoNiaAttributes, mismatches the order is removed with its whole subtree. A kept child
		/// has those attributes stripped and is then processed itself.
		/// </summary>
		static void ProcessAttributes(XmlNode node, Orders orderEntityItem) {
			Int32 i = 0;
			while(i < node.ChildNodes.Count) {
				var childNode = node.ChildNodes[i];
				if(TorvoNiaAttributes.Any(pair => AttributeExistsAndNotEquals(childNode, pair.Key, pair.Value(orderEntityItem)))) {
					node.RemoveChild(childNode);
				} else {
					if(childNode.Attributes != null) {
						TorvoNiaAttributes.Select(pair => AttributeByName(childNode, pair.Key)).Where(attribute => attribute != null).ToList().ForEach(attribute => childNode.Attributes.Remove(attribute));
					}
					ProcessAttributes(childNode, orderEntityItem);
					// The index moves only for kept children, because RemoveChild shifts later
					// siblings down. Example: for [A, B, C] with B removed at index 1, C moves to
					// index 1 and is checked next.
					i++;
				}
			}
		}

		/// <summary>
		/// Clones the node first so the shared template stays unchanged. It filters the clone by
		/// attributes, replaces placeholders as text in its serialized XML and parses the result.
		/// Only address and organization are XML-escaped, and null string values simply remove
		/// their placeholder. Amounts use the current culture, and document numbers are padded to
		/// eight digits, with null giving 00000000. {$DateTime} is converted to local time, while
		/// {$DateTimeKkmNoConvert} keeps the UTC value.
		/// </summary>
		static XElement XmlNodeToCheque(XmlNode node, Orders orderEntityItem) {
			if(node == null || orderEntityItem == null) {
				return null;
			}
			var cloneNode = node.CloneNode(deep: true);
			ProcessAttributes(cloneNode, orderEntityItem);
			var stringBuilder = new StringBuilder(cloneNode.OuterXml)
							   .Replace("{$FiscalNumber}", orderEntityItem.SaleFiscalNumber)
							   .Replace("{$LotteryNumber}", orderEntityItem.LotteryNumber)
							   .Replace("{$Address}", System.Security.SecurityElement.Escape(orderEntityItem.Address))
							   .Replace("{$Inn}", orderEntityItem.Inn)
							   .Replace("{$Organization}", System.Security.SecurityElement.Escape(orderEntityItem.OrgName))
							   .Replace("{$RegistrationNumber}", orderEntityItem.RegistrationNumber)
							   .Replace("{$ChangeSum}", orderEntityItem.ChangeSum.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$TotalSum}", orderEntityItem.TotalSum.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$PaidAmount}", orderEntityItem.PaidAmount.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$PaidAmountCard}", orderEntityItem.PaidAmountCard.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$PartialAmount}", orderEntityItem.PartialAmount.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$PrePaymentAmount}", orderEntityItem.PrePaymentAmount.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$NonFiscalDiscountSum}", orderEntityItem.NonFiscalDiscountSum.ToString(CultureInfo.CurrentCulture))
							   .Replace("{$DateTime}", GetDateTimeFromMilliseconds(orderEntityItem.DateTime).ToLocalTime().ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture))
							   .Replace("{$DateTimeKkmNoConvert}", GetDateTimeFromMilliseconds(orderEntityItem.DateTime).ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture))
							   .Replace("{$DocumentNumber}", orderEntityItem.SaleDocumentNumber.GetValueOrDefault().ToString("D8"))
							   .Replace("{$RefundDocumentNumber}", orderEntityItem.RefundDocumentNumber.GetValueOrDefault().ToString("D8"))
							   .Replace("{$VatSum}", orderEntityItem.VatSum.ToString(CultureInfo.CurrentCulture));
			// When no partner TIN was requested, the placeholder is left in the text untouched.
			if(orderEntityItem.PartnerTinRequested) {
				stringBuilder.Replace("{$PartnerTin}", orderEntityItem.PartnerTin);
			}
			stringBuilder.Replace("{$EmarksCount}", orderEntityItem.EmarksCount);
			stringBuilder.Replace("{$ResponseRRN}", orderEntityItem.Rrn);
			stringBuilder.Replace("{$VerificationNumber}", orderEntityItem.VerificationNumber);
			stringBuilder.Replace("{$SerialNumber}", orderEntityItem.Sn);
			return XElement.Parse(stringBuilder.ToString());
		}

		/// <summary>
		/// Hashes the text's bytes in the device encoding and keeps the first hashLength bytes; a
		/// length above 32 still yields all 32.
		/// </summary>
		static Byte[] ComputeSha256(String text, Int32 hashLength) {
			return new SHA256Managed().ComputeHash(TorvoNiaSerializer.DeviceEncoding.GetBytes(text)).Take(hashLength).ToArray();
		}

		Int32 GenerateRequestNumber() {
			// Post-increment: the first number after login is 0, then 1, and so on.
			return requestNumber++;
		}

		/// <summary>
		/// True for every counterToRelogin-th number except 0, and a non-positive setting falls
		/// back to 50. Example: with 50, seq 50 and 100 give true, while 0 and 49 give false.
		/// </summary>
		Boolean NeedRelogin(Int32 seq) {
			var counterToRelogin = TorvoNiaConfig.Instance.CounterToRelogin;
			if(counterToRelogin <= 0) {
				counterToRelogin = 50;
			}
			Log.InfoFormat($"seq(NeedToRelogin)={seq}");
			if(seq != 0 && seq % counterToRelogin == 0) {
				return true;
			}
			return false;
		}

		static Boolean IsNetworkException(Exception e) => e is IOException || e is SocketException || e is ObjectDisposedException;

		/// <summary>
		/// Adds the milliseconds to BaseDateTime and marks the result as UTC, so the template code
		/// can convert it to local time.
		/// </summary>
		static DateTime GetDateTimeFromMilliseconds(Int64 milliseconds) => DateTime.SpecifyKind(BaseDateTime.AddMilliseconds(milliseconds), DateTimeKind.Utc);
		static Int32 GetOperationTimeout(Type requestType, Boolean useExtPos) {
			if(useExtPos || !typeof(TorvoNiaSaleRequest).IsAssignableFrom(requestType)) {
				return TorvoNiaConfig.Instance.DefaultOperationTimeout;
			}
			return TorvoNiaConfig.Instance.KkmPaymentTimeout;
		}
		/// <summary>
		/// The configured default ADG wins over everything else. With "c" it takes the first
		/// AdgCodeFromProductCodeLength characters of Code, with "f" the first
		/// AdgCodeFromProductFastCodeLength of FastCode, and otherwise it returns empty. Example:
		/// length 4 and Code "12345678" give "1234".
		/// </summary>
		static String GetAdgCode(ChequeSaleEx item, String extraInfo) {
			if(TorvoNiaConfig.Instance.UseDefaultAdg) {
				Log.Info($"UseDefault adgCode {TorvoNiaConfig.Instance.DefaultAdg}");
				return TorvoNiaConfig.Instance.DefaultAdg;
			}
			if(extraInfo == "c") {
				Log.Info($"Found c-type adg: item.Code: {item.Code} saleAdgCode: {new String(item.Code.Take(TorvoNiaConfig.Instance.AdgCodeFromProductCodeLength).ToArray())}");
				return new String(item.Code.Take(TorvoNiaConfig.Instance.AdgCodeFromProductCodeLength).ToArray());
			}
			if(extraInfo == "f") {
				Log.Info($"Found f-type adg: item.Code: {item.Code} saleAdgCode: {new String(item.FastCode.Take(TorvoNiaConfig.Instance.AdgCodeFromProductFastCodeLength).ToArray())}");
				return new String(item.FastCode.Take(TorvoNiaConfig.Instance.AdgCodeFromProductFastCodeLength).ToArray());
			}
			Log.Info("adgCode not Found");
			return String.Empty;
		}
		/// <summary>
		/// Skips the same prefix lengths that GetAdgCode takes, so "12345678" with length 4 gives
		/// "5678". It ignores UseDefaultAdg, and for any other extraInfo it returns a fixed code
		/// instead of an empty string.
		/// </summary>
		static String GetProdCode(ChequeSaleEx item, String extraInfo) {
			if(extraInfo == "c") {
				Log.Info($"Found c-type productCode: item.Code: {item.Code} productCode: {new String(item.Code.Skip(TorvoNiaConfig.Instance.AdgCodeFromProductCodeLength).ToArray())}");
				return new String(item.Code.Skip(TorvoNiaConfig.Instance.AdgCodeFromProductCodeLength).ToArray());
			}
			if(extraInfo == "f") {
				Log.Info($"Found f-type productCode: item.FastCode: {item.FastCode} productCode: {new String(item.FastCode.Skip(TorvoNiaConfig.Instance.AdgCodeFromProductFastCodeLength).ToArray())}");
				return new String(item.FastCode.Skip(TorvoNiaConfig.Instance.AdgCodeFromProductFastCodeLength).ToArray());
			}
			Log.Info("productCode not Found, return 3141592");
			return "3141592";
		}
	}
}
