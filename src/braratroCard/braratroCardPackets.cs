/*
 * Wraps the loyalty card service's HTTP API for the plugin. One call fetches an access token, and
 * the billing calls send that token in an AccessToken header while posting JSON to fetch a guest's
 * wallets, a refill sum for an order, or an order's payments and campaigns. Each billing call
 * writes the request body and reads the reply, or the body of a failed reply. It then tries to
 * parse the text first as the expected response and then as an error object, and reports which one
 * it got through its bool result and out parameters. CalculateRefillSumForNonServiceWallets chains
 * the wallet and payment calls to total campaign refills, and the nested classes define the JSON
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.TorvoNia.braratroCard
{
    /// <summary>
    /// Holds no state of its own: host, credentials and the service program name are read from
    /// TorvoNiaConfig.Instance on every call, so a config change applies to the next request.
    /// </summary>
    internal class braratroCardPackets
    {
        /// <summary>
        /// When the service answers with success, returns true and hands back the raw reply body as
        /// the token. When it answers with an error status whose body parses as an error object,
        /// the token is empty, errorMessage carries the service message and the result is false;
        /// any other failure gives the same with the exception's message.
        /// </summary>
        public bool getAccessToken(out string token, out string errorMessage)
        {
            var host = TorvoNiaConfig.Instance.BraratroCardHost;
            var path = "/api/v2/getAccessToken/";

            // Credentials travel as query string values. Each is escaped with Uri.EscapeDataString
            // and sent as an empty string when unset, so a login of a&b goes out as a%26b.
            HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(
                host + path + "?userName=" + Uri.EscapeDataString(TorvoNiaConfig.Instance.BraratroCardLogin ?? "") + "&password=" + Uri.EscapeDataString(TorvoNiaConfig.Instance.BraratroCardPassword ?? ""));
            apiRequest.ContentType = "application/json";
            // Timeout is in milliseconds, so this is 30 seconds, the same limit the billing calls set.
            apiRequest.Timeout = 30000;

            string apiResponse = "";

            try
            {
                using (var response = (HttpWebResponse)apiRequest.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            apiResponse = reader.ReadToEnd();
                            // Masks the token for the log by keeping its first and last three
                            // characters. A 10-character body becomes 3 characters, 4 asterisks
                            // and 3 characters.
                            string hiddenToken = apiResponse.Substring(0, 3) + new string('*', apiResponse.Length - 6) + apiResponse.Substring(apiResponse.Length - 3);
                            PluginHelpers.Debug(PluginContext.Log, "Auth token: " + hiddenToken);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // GetResponse throws WebException for error status codes as well as for network
                // failures. Only an error status comes with a Response whose body can be read.
                if (e.Response != null)
                {
                    using (var errorResponse = (HttpWebResponse)e.Response)
                    using (var errorStream = errorResponse.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(errorStream))
                    {
                        apiResponse = reader.ReadToEnd();
                        PluginContext.Log.Error("Error response body: " + apiResponse);
                        
                        // The null-conditional reads in the next log line keep it from throwing
                        // when the body is no error object.
                        ApiErrorResponse error = null;
                        try { error = JsonConvert.DeserializeObject<ApiErrorResponse>(apiResponse); } catch (JsonException) { }
                        PluginContext.Log.Error(string.Format("Error message: {0}, Status: {1}", error?.message, error?.httpStatusCode));
                        
                        if (error != null)
                        {
                            token = "";
                            errorMessage = error.message;
                            return false;
                        }
                    }
                }
                else
                {
                    PluginContext.Log.Error("WebException: " + e.Message);
                }
                token = "";
                errorMessage = e.Message;
                return false;
            }

            // On success the whole response body, not a field inside it, becomes the token.
            token = apiResponse;
            errorMessage = "";
            return true;
        }

        #region braratroCard billing methods

        /// <summary>
        /// Posts the credential and search value. On true it returns the guest's data and wallets.
        /// On false, error holds either the service's error object or a locally built one whose
        /// message starts with Unknown response.
        /// </summary>
        public bool getUserWallet(string token, int search, string credential, out UserWalletResponse userWallet, out ApiErrorResponse error)
        {
            userWallet = null;
            error = null;

            var host = TorvoNiaConfig.Instance.BraratroCardHost;
            var path = "/api/v2/guests/userWallets/";
            string url = host + path;

            // The anonymous type serializes to {"request":{"credential":...,"search":...}}, with
            // its member names becoming the JSON keys.
            var requestBody = new {
                request = new { credential, search }
            };

            HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(url);
            apiRequest.Method = "POST";
            apiRequest.ContentType = "application/json";
            // Every billing request authenticates through this header, so a token from
            // getAccessToken must be fetched first.
            apiRequest.Headers["AccessToken"] = token;
            apiRequest.Timeout = 30000;

            string json = JsonConvert.SerializeObject(requestBody);

            // Disposing the writer also closes the request stream, which HttpWebRequest requires
            // before GetResponse sends the request.
            using (var streamWriter = new System.IO.StreamWriter(apiRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
                streamWriter.Flush();
            }

            string responseContent;
            try
            {
                using (var response = (HttpWebResponse)apiRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    responseContent = reader.ReadToEnd();
                    PluginContext.Log.Info("getUserWallet response: " + responseContent);
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    using (var errorResponse = (HttpWebResponse)e.Response)
                    using (var errorStream = errorResponse.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(errorStream))
                    {
                        responseContent = reader.ReadToEnd();
                        PluginContext.Log.Error("getUserWallet error: " + responseContent);
                    }
                }
                else
                {
                    PluginContext.Log.Error("getUserWallet WebException: " + e.Message);
                    // With no server reply, the exception message becomes the content to parse. It
                    // is not JSON, so both parses below fail and error ends up as Unknown response
                    // followed by that message.
                    responseContent = e.Message;
                }
            }

            try
            {
                userWallet = JsonConvert.DeserializeObject<UserWalletResponse>(responseContent);
                // Requiring UserWallets tells a wallet reply apart from an error reply. Newtonsoft
                // ignores unknown members, so an error object would also deserialize here, just
                // with UserWallets left null.
                if (userWallet != null && userWallet.UserWallets != null)
                {
                    error = null;
                    return true;
                }
            }
            catch
            {
                // Ignore, will try to parse as ApiErrorResponse below
            }

            try
            {
                // An error reply reaches this point after the first parse returned an object
                // without wallets. A body that is not JSON makes this parse throw as well.
                error = JsonConvert.DeserializeObject<ApiErrorResponse>(responseContent);
                userWallet = null;
                return false;
            }
            catch
            {
                error = new ApiErrorResponse { message = "Unknown response: " + responseContent };
                userWallet = null;
                return false;
            }
        }

        /// <summary>
        /// Asks the service how much each bonus program would refill for orderId, given the listed
        /// wallet payments. It uses the same write, read and two-stage parse as getUserWallet.
        /// </summary>
        public bool getRefillSum(string token, string orderId, List<RefillPayment> payments, out GetRefillSumResponse refillSum, out ApiErrorResponse error)
        {
            refillSum = null;
            error = null;

            var host = TorvoNiaConfig.Instance.BraratroCardHost;
            var path = "/api/v2/getRefillSum";
            string url = host + path;

            var requestBody = new GetRefillSumRequestBody {
                Request = new GetRefillSumRequest {
                    OrderId = orderId,
                    Payments = payments
                }
            };

            HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(url);
            apiRequest.Method = "POST";
            apiRequest.ContentType = "application/json";
            apiRequest.Headers["AccessToken"] = token;
            apiRequest.Timeout = 30000;

            string json = JsonConvert.SerializeObject(requestBody);

            using (var streamWriter = new System.IO.StreamWriter(apiRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
                streamWriter.Flush();
            }

            string responseContent;
            var errorStatus = false;
            try
            {
                using (var response = (HttpWebResponse)apiRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    responseContent = reader.ReadToEnd();
                    var json_result = JsonConvert.DeserializeObject<GetRefillSumResponse>(responseContent);
                    PluginContext.Log.Info("getRefillSum response: " + responseContent);
                }

            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    using (var errorResponse = (HttpWebResponse)e.Response)
                    using (var errorStream = errorResponse.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(errorStream))
                    {
                        responseContent = reader.ReadToEnd();
                        PluginContext.Log.Error("getRefillSum error: " + responseContent);
                        errorStatus = true;
                    }
                }
                else
                {
                    PluginContext.Log.Error("getRefillSum WebException: " + e.Message);
                    responseContent = e.Message;
                }
            }

            try
            {
                refillSum = JsonConvert.DeserializeObject<GetRefillSumResponse>(responseContent);
                // Success needs a non-null result of a success status. Text that is not JSON, such
                // as a network error message, throws and moves on to the error parse.
                if (refillSum != null && !errorStatus)
                {
                    error = null;
                    return true;
                }
            }
            catch
            {
                // Ignore, will try to parse as ApiErrorResponse below
            }

            try
            {
                error = JsonConvert.DeserializeObject<ApiErrorResponse>(responseContent);
                refillSum = null;
                return false;
            }
            catch
            {
                error = new ApiErrorResponse { message = "Unknown response: " + responseContent };
                refillSum = null;
                return false;
            }
        }

        /// <summary>
        /// Fetches an order's loyalty result, including the marketing campaigns that apply to it
        /// and their refill amounts, which CalculateRefillSumForNonServiceWallets adds up.
        /// </summary>
        public bool getPayments(string token, string orderId, out GetPaymentsResponse paymentsResponse, out ApiErrorResponse error)
        {
            paymentsResponse = null;
            error = null;

            var host = TorvoNiaConfig.Instance.BraratroCardHost;
            var path = "/api/v2/getPayments";
            string url = host + path;

            var requestBody = new GetPaymentsRequestBody {
                Request = new GetPaymentsRequest {
                    OrderId = orderId
                }
            };

            HttpWebRequest apiRequest = (HttpWebRequest)WebRequest.Create(url);
            apiRequest.Method = "POST";
            apiRequest.ContentType = "application/json";
            apiRequest.Headers["AccessToken"] = token;
            apiRequest.Timeout = 30000;

            string json = JsonConvert.SerializeObject(requestBody);

            using (var streamWriter = new System.IO.StreamWriter(apiRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
                streamWriter.Flush();
            }

            string responseContent;
            var errorStatus = false;
            try
            {
                using (var response = (HttpWebResponse)apiRequest.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    responseContent = reader.ReadToEnd();
                    PluginContext.Log.Info("getPayments response: " + responseContent);
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    using (var errorResponse = (HttpWebResponse)e.Response)
                    using (var errorStream = errorResponse.GetResponseStream())
                    using (var reader = new System.IO.StreamReader(errorStream))
                    {
                        responseContent = reader.ReadToEnd();
                        PluginContext.Log.Error("getPayments error: " + responseContent);
                        errorStatus = true;
                    }
                }
                else
                {
                    PluginContext.Log.Error("getPayments WebException: " + e.Message);
                    responseContent = e.Message;
                }
            }

            try
            {
                paymentsResponse = JsonConvert.DeserializeObject<GetPaymentsResponse>(responseContent);
                if (paymentsResponse != null && !errorStatus)
                {
                    error = null;
                    return true;
                }
            }
            catch
            {
                // Ignore, will try to parse as ApiErrorResponse below
            }

            try
            {
                error = JsonConvert.DeserializeObject<ApiErrorResponse>(responseContent);
                paymentsResponse = null;
                return false;
            }
            catch
            {
                error = new ApiErrorResponse { message = "Unknown response: " + responseContent };
                paymentsResponse = null;
                return false;
            }
        }

        /// <summary>
        /// Fetches the guest's wallets, then the order's campaigns, and adds up the refills of
        /// campaigns tied to wallets outside the configured service bonus program. If either call
        /// fails, returns false with that call's error and leaves the total at zero.
        /// </summary>
        public bool CalculateRefillSumForNonServiceWallets(
            string token,
            int searchScope,
            string credential,
            string orderId,
            out decimal totalRefillSum,
            out ApiErrorResponse error)
        {
            totalRefillSum = default(decimal);
            error = null;

            UserWalletResponse walletResponse;
            ApiErrorResponse walletError;
            // Wallets are fetched first because the set of non-service wallet IDs is needed to
            // judge each campaign.
            if (!getUserWallet(token, searchScope, credential, out walletResponse, out walletError))
            {
                error = walletError;
                return false;
            }

            string serviceBonusProgram = TorvoNiaConfig.Instance.ServiceBonusProgram;
            // With no service program configured, every wallet and wallet info that has a name
            // counts as non-service.
            bool hasServiceProgram = !string.IsNullOrWhiteSpace(serviceBonusProgram);

            // Keeps the IDs of named wallets whose name does not contain the service program name,
            // ignoring case. For example, with ServiceBonusProgram set to Staff, wallets named
            // Staff bonus and Main leave only Main's ID. IDs are then compared ignoring case as
            // well.
            var nonServiceWalletIds = new HashSet<string>(
                (walletResponse?.UserWallets ?? Enumerable.Empty<UserWallet>())
                    .Where(w => !string.IsNullOrEmpty(w?.Name)
                             && (!hasServiceProgram || w.Name.IndexOf(serviceBonusProgram, StringComparison.OrdinalIgnoreCase) < 0))
                    .Select(w => w.Id),
                StringComparer.OrdinalIgnoreCase);

            GetPaymentsResponse paymentsResponse;
            ApiErrorResponse paymentsError;
            if (!getPayments(token, orderId, out paymentsResponse, out paymentsError))
            {
                error = paymentsError;
                return false;
            }

            // An order with no applicable campaigns is a success with a total of zero, not an
            // error.
            if (paymentsResponse?.ApplicableMarketingCampaignInfos == null
                || paymentsResponse.ApplicableMarketingCampaignInfos.Count == 0)
            {
                totalRefillSum = default(decimal);
                return true;
            }

            decimal sum = default(decimal);
            foreach (var campaignInfo in paymentsResponse.ApplicableMarketingCampaignInfos)
            {
                // Campaigns with no refill, or with a refill that has no sum, add nothing.
                if (campaignInfo?.Refill?.Sum == null)
                    continue;

                // Include only campaigns tied to non-service wallets.
                bool matches = false;
                // A campaign matches through its own WalletId when that ID is in the set.
                // Otherwise it matches when any of its wallet infos has a name outside the service
                // program, and that second test looks only at names, not at IDs.
                if (!string.IsNullOrEmpty(campaignInfo.WalletId) && nonServiceWalletIds.Contains(campaignInfo.WalletId))
                {
                    matches = true;
                }
                else if (campaignInfo.WalletInfos != null
                         && campaignInfo.WalletInfos.Any(wi => !string.IsNullOrEmpty(wi?.Name)
                             && (!hasServiceProgram || wi.Name.IndexOf(serviceBonusProgram, StringComparison.OrdinalIgnoreCase) < 0)))
                {
                    matches = true;
                }

                if (matches)
                {
                    // Example: a campaign refilling 50 on Main and one refilling 20 only on a
                    // Staff bonus wallet give a total of 50.
                    sum += campaignInfo.Refill.Sum.GetValueOrDefault();
                }
            }

            totalRefillSum = sum;
            PluginContext.Log.Info(string.Format("Calculated total refill sum for non-service wallets: {0}", totalRefillSum));
            return true;
        }

        public class JsonToRpcCommandAttribute : System.Attribute
        {
            public readonly string CommandName;

            public JsonToRpcCommandAttribute(string commandName)
            {
                this.CommandName = commandName;
            }
        }

        /// <summary>
        /// Filled either from an error reply of the service or, when that reply cannot be parsed,
        /// built locally with only message set. The lowercase property names serve as the JSON keys
        /// as they stand.
        /// </summary>
        public class ApiErrorResponse
        {
            public string code { get; set; }
            public string description { get; set; }
            public string errorCode { get; set; }
            public int httpStatusCode { get; set; }
            public bool isIntegrationError { get; set; }
            public string message { get; set; }
            public string uiMessage { get; set; }
        }
        /// <summary>
        /// A non-null UserWallets is what getUserWallet treats as a successful reply.
        /// </summary>
        public class UserWalletResponse
        {
            [JsonProperty("userData")]
            public UserData UserData { get; set; }

            [JsonProperty("userWallets")]
            public List<UserWallet> UserWallets { get; set; }
        }

        public class UserData
        {
            [JsonProperty("birthday")]
            public string Birthday { get; set; }

            [JsonProperty("fullName")]
            public string FullName { get; set; }

            [JsonProperty("lastName")]
            public string LastName { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("referrer")]
            public string Referrer { get; set; }

            [JsonProperty("sex")]
            public int Sex { get; set; }
        }

        /// <summary>
        /// Id is what CalculateRefillSumForNonServiceWallets collects, and Name is what it tests
        /// against the service program name.
        /// </summary>
        public class UserWallet
        {
            [JsonProperty("balance")]
            public decimal Balance { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("isInteger")]
            public bool IsInteger { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }
        }

        public class GetRefillSumRequestBody
        {
            [JsonProperty("request")]
            public GetRefillSumRequest Request { get; set; }
        }

        public class GetRefillSumRequest
        {
            [JsonProperty("orderId")]
            public string OrderId { get; set; }

            /// <summary>
            /// Ignore leaves the payments key out when the list is null instead of sending
            /// payments:null, so getRefillSum can be called without payments.
            /// </summary>
            [JsonProperty("payments", NullValueHandling = NullValueHandling.Ignore)]
            public List<RefillPayment> Payments { get; set; }
        }

        public class RefillPayment
        {
            [JsonProperty("walletId")]
            public string WalletId { get; set; }

            [JsonProperty("sum")]
            public decimal Sum { get; set; }
        }

        /// <summary>
        /// Holds per-campaign refill amounts, each tied to a wallet ID.
        /// </summary>
        public class GetRefillSumResponse
        {
            [JsonProperty("bonusProgramResults")]
            public List<BonusProgramResult> BonusProgramResults { get; set; }
            [JsonProperty("orderId")]
            public string OrderId { get; set; }
        }

        public class BonusProgramResult
        {
            [JsonProperty("marketingCampaignId")]
            public string MarketingCampaignId { get; set; }

            [JsonProperty("refillSum")]
            public decimal RefillSum { get; set; }

            [JsonProperty("walletId")]
            public string WalletId { get; set; }
        }

        public class GetPaymentsRequestBody
        {
            [JsonProperty("request")]
            public GetPaymentsRequest Request { get; set; }
        }

        public class GetPaymentsRequest
        {
            [JsonProperty("orderid")]
            public string OrderId { get; set; }
        }

        /// <summary>
        /// Only ApplicableMarketingCampaignInfos is read by the refill calculation. The untyped
        /// members keep whatever JSON the service sends.
        /// </summary>
        public class GetPaymentsResponse
        {
            [JsonProperty("applicableMarketingCampaignInfos")]
            public List<ApplicableMarketingCampaignInfo> ApplicableMarketingCampaignInfos { get; set; }

            [JsonProperty("chequeFooter")]
            public object ChequeFooter { get; set; }

            [JsonProperty("loyatyResult")]
            public LoyaltyResult LoyaltyResult { get; set; }

            [JsonProperty("userData")]
            public UserData UserData { get; set; }
        }

        /// <summary>
        /// WalletId and WalletInfos are the two links the refill calculation uses to tie a campaign
        /// to a non-service wallet, and Refill.Sum is the amount it adds.
        /// </summary>
        public class ApplicableMarketingCampaignInfo
        {
            [JsonProperty("exchangeRate")]
            public decimal? ExchangeRate { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("needVerifyGuest")]
            public bool NeedVerifyGuest { get; set; }

            [JsonProperty("order")]
            public int Order { get; set; }

            [JsonProperty("paymentLimit")]
            public PaymentLimit PaymentLimit { get; set; }

            [JsonProperty("programName")]
            public string ProgramName { get; set; }

            [JsonProperty("programType")]
            public int ProgramType { get; set; }

            [JsonProperty("refill")]
            public RefillInfo Refill { get; set; }

            [JsonProperty("walletId")]
            public string WalletId { get; set; }

            [JsonProperty("walletInfos")]
            public List<WalletInfo> WalletInfos { get; set; }
        }

        public class PaymentLimit
        {
            [JsonProperty("maxSum")]
            public decimal? MaxSum { get; set; }

            [JsonProperty("minSum")]
            public decimal? MinSum { get; set; }
        }

        /// <summary>
        /// Sum is nullable so a missing amount can be told apart from zero. The calculation skips
        /// campaigns where it is null.
        /// </summary>
        public class RefillInfo
        {
            [JsonProperty("sum")]
            public decimal? Sum { get; set; }
        }

        public class WalletInfo
        {
            [JsonProperty("exchangeRate")]
            public decimal? ExchangeRate { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("paymentLimit")]
            public PaymentLimit PaymentLimit { get; set; }

            [JsonProperty("programType")]
            public int ProgramType { get; set; }

            [JsonProperty("refill")]
            public RefillInfo Refill { get; set; }
        }

        /// <summary>
        /// Members typed as object or List&lt;object&gt; are deserialized by Newtonsoft into JToken
        /// values, keeping their JSON without a fixed shape.
        /// </summary>
        public class LoyaltyResult
        {
            [JsonProperty("activatedCoupon")]
            public object ActivatedCoupon { get; set; }

            [JsonProperty("activatedCoupons")]
            public List<object> ActivatedCoupons { get; set; }

            [JsonProperty("availableFreeProductCodes")]
            public List<object> AvailableFreeProductCodes { get; set; }

            [JsonProperty("comboCategories")]
            public List<object> ComboCategories { get; set; }

            [JsonProperty("programResults")]
            public List<object> ProgramResults { get; set; }
        }
        #endregion
    }
}
