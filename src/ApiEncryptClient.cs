/*
 * Wraps a remote open API's single common endpoint for batch decryption of encrypted order
 * receiver fields, batch search-index generation for plain text, and access-token renewal. Both
 * batch calls first run the token refresh, then collect the qualifying fields of each order into a
 * dataList, build a signed JSON body and post it. They return the response's data object on
 * success and null on failure. The refresh writes new tokens back into the shared ApiInfo and the
 * database, so later requests sign with the new access token. Logged request and response text
 * passes through HideTokens so token values are masked.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Brineren.Api.Common;
using Torvoza.Brineren.Commons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvoza.Brineren.Api.XiaoHongShuSafe
{
    using Common = Torvoza.Brineren.Commons.Common;

    public class ApiEncryptClient
    {
        /// <summary>
        /// Shared mutable state: RefreshTokenGetAccessToken overwrites SessionKey, RefreshKey and
        /// their expiry times here, and every later request reads accessToken from SessionKey.
        /// </summary>
        private readonly Interface.ApiInfo _apiInfo;
        /// <summary>
        /// Passed as the timeout argument to every post this class makes, including the token
        /// refresh.
        /// </summary>
        private readonly int DefaultApiTimeout = 3000;
        /// <summary>
        /// Sent as the version field and also folded into GetSign, so changing it changes both the
        /// payload and the signature.
        /// </summary>
        public string Version { get; set; } = "2.0";

        /// <summary>
        /// Every operation posts to this one URL, and the method field in the body picks the
        /// operation.
        /// </summary>
        private readonly string xhsRootUrl = "https://ark.xiaohongshu.com/ark/open_api/v3/common_controller";

        /// <summary>
        /// 序列化设置
        /// </summary>
        public readonly JsonSerializerSettings jsetting;

        public ApiEncryptClient(Interface.ApiInfo apiInfo)
        {
            _apiInfo = apiInfo;
            // A configured XhsRootUrl setting replaces the built-in URL; when the setting returns
            // null the default stays.
            xhsRootUrl = Common.GetSettingsValue(ConfigSettingsEnums.XhsRootUrl) ?? xhsRootUrl;

            jsetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore//忽略NULL
            };
        }

        /// <summary>
        /// Builds one decrypt request from all orders and returns the data object, or null on a
        /// failed or unparseable response. An exception from the token refresh is not caught here
        /// and reaches the caller.
        /// </summary>
        public JObject BatchDecrypt(string method, string actionType, string appUserId, List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            //token快过期先刷新 提前25分钟
            RefreshTokenGetAccessToken();
            // Captured once so the signed timestamp and the sent timestamp come from the same
            // instant.
            var time = DateTime.Now;
            var dataList = new List<object>();

            // Only values matching IsEncryptData's format are sent, each tagged with its order's
            // EOrderID, so one order can add zero to six entries that share a referId. Example: an
            // order with encrypted phone and name but a plain address adds two entries. An empty
            // list still posts an empty dataList, and a null list throws here, outside the try.
            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (IsEncryptData(orderInfos[i].ReceiverPhone))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].ReceiverPhone });
                }
                if (IsEncryptData(orderInfos[i].ReceiverMobile))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].ReceiverMobile });
                }
                if (IsEncryptData(orderInfos[i].ReceiverName))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].ReceiverName });
                }
                if (IsEncryptData(orderInfos[i].ReceiverAddress))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].ReceiverAddress });
                }
                if (IsEncryptData(orderInfos[i].KeyWordByText))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].KeyWordByText });
                }
                if (IsEncryptData(orderInfos[i].KeyWordByPhone))
                {
                    dataList.Add(new { referId = orderInfos[i].EOrderID, encryptedData = orderInfos[i].KeyWordByPhone });
                }
            }

            // Unlike BatchIndex, this body also carries actionType and appUserId from the caller.
            var pams = new
            {
                appId = _apiInfo.AppKey,
                version = Version, //版本固定     
                sign = GetSign(method, time.GetSecondsTimeStamp()), //签名机制  
                timestamp = time.GetSecondsTimeStamp(), //时间戳 精确到秒
                method = method,
                accessToken = _apiInfo.SessionKey,
                dataList = dataList,
                actionType = actionType,
                appUserId = appUserId
            };
            string json = UstomConvert.ToJson(pams);
            // Starts empty so the failure log still has a string to join when the post itself
            // throws.
            string res = string.Empty;

            try
            {
                res = Common.PostHttpResponse(xhsRootUrl, json, DefaultApiTimeout);

                // Finds the current API log entry by the global ApiGuID and stamps every parameter
                // with the caller's guid with request time, raw response and request JSON. This
                // runs before parsing, so the record exists even when parsing fails.
                var apiLogModel = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                if (apiLogModel != null)
                {
                    if (apiLogModel.Parameter != null)
                    {
                        apiLogModel.Parameter.ForEach(s =>
                        {
                            if (s.guid == guid)
                            {
                                s.RequestDateTime = DateTime.Now;
                                s.Result = res;
                                s.IsSuccess = false;
                                s.RequestParam = json;
                                s.ThirdApiName = method;
                            }
                        });
                    }
                }
                // The anonymous template defaults success to false, so a response with no success
                // field counts as a failure.
                var root = UstomConvert.JsonToAnonymousType(res, new
                {
                    msg = "",
                    success = false,
                    data = new JObject()
                });
                if (root.success)
                {
                    // On success the exchange is logged only when the IsApiSaveLog setting
                    // converts to true; a missing setting falls back to false.
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.IsApiSaveLog), false))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res));
                    }
                    return root.data;
                }
                else
                {
                    // Failures are always logged, whatever the IsApiSaveLog setting says.
                    Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res));
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Network and parse errors are swallowed, so a caller sees null for both an error
                // reply and an exception.
                Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res + Environment.NewLine + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Asks the endpoint to build search indexes for plain receiver text. It follows the same
        /// refresh, sign, post and parse flow as BatchDecrypt but does not touch the API log
        /// entries.
        /// </summary>
        public JObject BatchIndex(List<orderSensitiveInfo> orderInfos)
        {
            string method = "data.batchIndex";
            //token快过期先刷新 提前25分钟
            RefreshTokenGetAccessToken();
            var time = DateTime.Now;
            var dataList = new List<object>();

            // Any non-blank value is sent as is, with no encryption check. Phone, mobile and phone
            // keyword get sensType 3, name and text keyword get 2, and address gets 1. The entries
            // carry no order id.
            for (int i = 0; i < orderInfos.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    dataList.Add(new { text = orderInfos[i].ReceiverPhone, sensType = 3 });
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    dataList.Add(new { text = orderInfos[i].ReceiverMobile, sensType = 3 });
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    dataList.Add(new { text = orderInfos[i].ReceiverName, sensType = 2 });
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    dataList.Add(new { text = orderInfos[i].ReceiverAddress, sensType = 1 });
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    dataList.Add(new { text = orderInfos[i].KeyWordByPhone, sensType = 3 });
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    dataList.Add(new { text = orderInfos[i].KeyWordByText, sensType = 2 });
                }
            }

            var pams = new
            {
                appId = _apiInfo.AppKey,
                version = Version, //版本固定     
                sign = GetSign(method, time.GetSecondsTimeStamp()), //签名机制  
                timestamp = time.GetSecondsTimeStamp(), //时间戳 精确到秒
                method = method,
                accessToken = _apiInfo.SessionKey,
                dataList = dataList
            };
            string json = UstomConvert.ToJson(pams);
            string res = string.Empty;

            try
            {
                // Unlike the other posts in this class, this one passes an explicit
                // application/json content type and UTF-8 encoding.
                res = Common.PostHttpResponse(xhsRootUrl, json, DefaultApiTimeout, "application/json", null, "UTF-8");
                var root = UstomConvert.JsonToAnonymousType(res, new
                {
                    msg = "",
                    success = false,
                    data = new JObject()
                });
                if (root.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.IsApiSaveLog), false))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res));
                    }
                    return root.data;
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res));
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + res + Environment.NewLine + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// 判断是否加密数据
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <returns></returns>
        public static bool IsEncryptData(string encryptedData)
        {
            // Null, empty or whitespace input is never treated as encrypted.
            if (string.IsNullOrWhiteSpace(encryptedData))
            {
                return false;
            }
            // Requires a leading #, then two base64 segments each followed by #, then at least one
            // further character and a closing ##. A plain phone number has no # delimiters and
            // fails.
            var pattern = @"^#([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)#([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)#.+##$";

            if (Regex.IsMatch(encryptedData, pattern))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 获取签名
        /// </summary>
        /// <param name="method"></param>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        public string GetSign(string method, string timestamp)
        {
            // The signed text is method?appId=..&timestamp=..&version=.. with the secret appended
            // straight after the version, then MD5. Any change to field order, separators or
            // Version breaks the signature for every call.
            var text = method + "?appId=" + _apiInfo.AppKey + "&timestamp=" + timestamp + "&version=" + Version + _apiInfo.AppSecret;
            return text.ToMD5();
        }

        /// <summary>
        /// 获取访问令牌
        /// </summary>
        public void RefreshTokenGetAccessToken()
        {
            //判断是否为授权过的（判断是否有自动ID字段）
            if (string.IsNullOrWhiteSpace(_apiInfo.AutoID))
            {
                // Without an AutoID there is no stored authorization row to update, so no refresh
                // is tried.
                return;
            }
            var time = DateTime.Now;
            // Refreshes once the current time is within 25 minutes of expiry. Example: with expiry
            // at 12:00, a call at 11:30 compares 11:35 > 11:30 and returns, while a call at 11:40
            // compares 11:35 > 11:40, which is false, so the refresh runs.
            if (_apiInfo.SessionKeyExpireTime.AddMinutes(-25) > time)
            {
                return;
            }
            var method = "oauth.refreshToken";
            var pams = new
            {
                appId = _apiInfo.AppKey,
                version = Version, //版本固定     
                sign = GetSign(method, time.GetSecondsTimeStamp()), //签名机制  
                timestamp = time.GetSecondsTimeStamp(), //时间戳 精确到秒
                method = method,
                refreshToken = _apiInfo.RefreshKey
            };
            string json = UstomConvert.ToJson(pams);
            // This post is outside the try, so a transport exception here reaches the caller
            // without the catch's log entry.
            string response = Common.PostHttpResponse(xhsRootUrl, json, DefaultApiTimeout);
            if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.IsApiSaveLog), false))
            {
                Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + response));
            }

            try
            {
                var root = UstomConvert.JsonToAnonymousType(response, new
                {
                    msg = "",
                    success = false,
                    data = new
                    {
                        accessToken = "",
                        accessTokenExpiresAt = 0L,
                        refreshToken = "",
                        refreshTokenExpiresAt = 0L,
                        sellerId = ""
                    }
                });

                if (root.success)
                {
                    if (UstomConvert.ToBool(Common.GetSettingsValue(ConfigSettingsEnums.IsApiSaveLog), false))
                    {
                        Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + response));
                    }

                    // Memory is updated before the database write, so this client keeps using the
                    // new token even if the write below throws.
                    _apiInfo.SessionKey = root.data.accessToken;
                    _apiInfo.SessionKeyExpireTime = root.data.accessTokenExpiresAt.StampToDateTime();
                    _apiInfo.RefreshKey = root.data.refreshToken;
                    _apiInfo.RefreshKeyExpireTime = root.data.refreshTokenExpiresAt.StampToDateTime();
                    //授权状态改为已授权 保存授权信息到数据库
                    var enSesKey = Common.Encode(_apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                    // Expiry times are stored as yyyy-MM-dd HH:mm:ss text, while both tokens are
                    // encoded with the global key and IV before storage.
                    var sessionExpireTime = _apiInfo.SessionKeyExpireTime.ToString("yyyy-MM-dd HH:mm:ss");
                    var enRefKey = Common.Encode(_apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                    var refreshExpireTime = _apiInfo.RefreshKeyExpireTime.ToString("yyyy-MM-dd HH:mm:ss");
                    var shopid = root.data.sellerId;
                    // The column list and value list are comma-joined and pair up by position: the
                    // encoded session key, its expiry, the encoded refresh key, its expiry, the
                    // seller id as ShopID, AuthStatus 1, Operator SYSTEM and the update time.
                    // Reordering one list without the other stores values in the wrong columns.
                    new NewDal.KS2_Commons().UpdateTableColumnValue("ThirdPlatformManagement", "AutoID",
                        _apiInfo.AutoID, "SessionKey,SessionKeyExpireTime,RefreshKey,RefreshKeyExpireTime,ShopID,AuthStatus,Operator,UpdateTime",
                        enSesKey + "," + sessionExpireTime + "," + enRefKey + "," + refreshExpireTime + "," + shopid + ",1,SYSTEM," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {
                    Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + response));
                    // A failed refresh becomes an exception carrying the raw response, which the
                    // catch below logs and rethrows.
                    throw new Exception(response);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog(xhsRootUrl, HideTokens(json + Environment.NewLine + response + Environment.NewLine + ex.Message));
                // Rethrowing means a failed refresh stops BatchDecrypt and BatchIndex before they
                // build any request.
                throw ex;
            }
        }

        /// <summary>
        /// 日志中隐藏令牌
        /// </summary>
        private static string HideTokens(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            // Masks only the values of accessToken and refreshToken JSON string fields, so
            // "accessToken":"abc" becomes "accessToken":"***". Other fields such as sign and appId
            // stay visible.
            return Regex.Replace(text, "(\"(?:accessToken|refreshToken)\"\\s*:\\s*\")[^\"]*\"", "$1***\"");
        }
    }
}
