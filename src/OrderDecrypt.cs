/*
 * Turns order receiver fields into decrypted, masked or search-index values by calling a remote
 * encryption client and mapping its JSON reply back onto the orders. Each constructor first builds
 * ApiInfo credentials, from a shop lookup, a customer ID or raw values, and hands them to
 * ApiEncryptClient. DecryptValue and SearchValue send a list of orderSensitiveInfo and pass the
 * reply to SetDecryptData or SetSearchValue. Those two walk the orders and their fields in a fixed
 * order and take reply entries with a running counter. On an empty reply or an exception the
 * caller gets its own list back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Brineren.Api.Common;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Brineren.Commons;
using Torvoza.Brineren.Dal.Safe;

namespace Torvoza.Brineren.Api.XiaoHongShuSafe
{
    /// <summary>
    /// 解密API
    /// </summary>
    public class OrderDecrypt
    {
        /// <summary>
        /// Credentials for the client. The first two constructors store them decoded; the third
        /// stores them as given.
        /// </summary>
        private ApiInfo _apiInfo;
        /// <summary>
        /// Built from _apiInfo at the end of every constructor and used by both public methods.
        /// </summary>
        private readonly ApiEncryptClient _apiClientEncrypt;

        /// <summary>
        /// Looks up the shop for dtKSCust and uses only the first returned row's KSCustomer_ID. If
        /// no row comes back it throws before any client is built.
        /// </summary>
        public OrderDecrypt(DataTable dtKSCust)
        {
            var dt = new KS2_SafeLog().GetKsCustomerSessionKey(23, dtKSCust);
            if (dt.Rows.Count > 0)
            {
                var apiInfo = new Common.Common().GetApiInfo(dt.Rows[0]["KSCustomer_ID"].ToString());
                // AppKey, AppSecret, SessionKey and RefreshKey are stored encoded, and each is
                // decoded with the same shared key and IV before use.
                apiInfo.AppKey = Commons.Common.Decode(apiInfo.AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                apiInfo.AppSecret = Commons.Common.Decode(apiInfo.AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                apiInfo.SessionKey = Commons.Common.Decode(apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                apiInfo.RefreshKey = Commons.Common.Decode(apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                _apiInfo = apiInfo;
            }
            else
            {
                throw new Exception("没有找到对应的小红书店铺信息!");
            }
            _apiClientEncrypt = new ApiEncryptClient(_apiInfo);
        }

        /// <summary>
        /// Loads credentials the same way as the table-based constructor but skips the shop lookup.
        /// No empty-result check is made here.
        /// </summary>
        public OrderDecrypt(string ksCustomer_ID)
        {
            var apiInfo = new Common.Common().GetApiInfo(ksCustomer_ID);
            apiInfo.AppKey = Commons.Common.Decode(apiInfo.AppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.AppSecret = Commons.Common.Decode(apiInfo.AppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.SessionKey = Commons.Common.Decode(apiInfo.SessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            apiInfo.RefreshKey = Commons.Common.Decode(apiInfo.RefreshKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            _apiInfo = apiInfo;

            _apiClientEncrypt = new ApiEncryptClient(_apiInfo);
        }
        /// <summary>
        /// Takes credentials as plain values: nothing is decoded and RefreshKey is left unset.
        /// </summary>
        public OrderDecrypt(string AppId,string AppSecret,string AccessToken)
        {
            _apiInfo = new ApiInfo{AppKey = AppId, AppSecret = AppSecret, SessionKey = AccessToken};

            _apiClientEncrypt = new ApiEncryptClient(_apiInfo);
        }
        /// <summary>
        /// 解密方法
        /// </summary>
        /// <param name="isSensitive">true脱敏，False解密</param>
        /// <param name="actionType">
        /// 解密/脱敏场景：
        ///batch_order_list（批量订单列表）
        ///order_list（订单列表）
        ///order_detail（订单详情）
        ///logistics（物流）
        ///refund（售后）
        ///customer（客服）
        ///其他（脱敏端统一规定的固定值，接入脱敏端了解）
        /// </param>
        /// <param name="appUserId">
        /// 客户
        /// 客服 
        /// </param>
        /// <param name="orderInfos">实体集合</param>
        public List<orderSensitiveInfo> DecryptValue(bool isSensitive, string actionType, string appUserId, List<orderSensitiveInfo> orderInfos, Guid guid)
        {
            try
            {
                // The isSensitive flag only selects the remote action, batchDecrypt or
                // batchDesensitise. SetDecryptData reads either reply with keys that match the
                // same flag.
                var actionPath = "data.batchDecrypt";
                if (isSensitive)
                {
                    actionPath = "data.batchDesensitise";
                }
                var decryptResult = _apiClientEncrypt.BatchDecrypt(actionPath, actionType, appUserId, orderInfos, guid);
                // A null or blank reply means there is nothing to map, so the input list is
                // returned unchanged and the log entry below is not marked successful.
                if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(decryptResult)))
                {
                    return orderInfos;
                }
                // Finds the current API log through SingleInstanceVariable.ApiGuID and flags each
                // parameter recorded under this call's guid as successful. With no log or no
                // parameters this step is skipped.
                var model = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                if (model != null && model.Parameter != null)
                {
                    model.Parameter.ForEach(s =>
                    {
                        if (s.guid == guid)
                        {
                            s.IsSuccess = true;
                        }
                    });
                }
                // The returned list holds new objects, not the inputs. Only OrderNo, EOrderID and
                // the four receiver fields are filled.
                return SetDecryptData(isSensitive, orderInfos, decryptResult);
            }
            catch (Exception ex)
            {
                // Any failure, including one while mapping, is logged and swallowed. The caller
                // receives the original list, so it cannot tell a failure from an empty reply.
                Log.Instance.SaveLog("XiaoHongShuSafe.OrderDecrypt.DecryptValue", ex);
            }
            return orderInfos;
        }
        /// <summary>
        /// 搜索值
        /// </summary>
        public List<orderSensitiveInfo> SearchValue(List<orderSensitiveInfo> orderSensitiveInfos)
        {
            try
            {
                var searchResult = _apiClientEncrypt.BatchIndex(orderSensitiveInfos);
                // As in DecryptValue, an empty reply or an exception returns the input list
                // unchanged. No API log entry is updated on this path.
                if (string.IsNullOrWhiteSpace(ConvertService.ConvertToString(searchResult)))
                {
                    return orderSensitiveInfos;
                }
                return SetSearchValue(orderSensitiveInfos, searchResult);

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("XiaoHongShuSafe.OrderDecrypt.SearchValue", ex);
            }
            return orderSensitiveInfos;
        }
        /// <summary>
        /// 解密方法
        /// </summary>
        private static List<orderSensitiveInfo> SetDecryptData(bool isSensitive, List<orderSensitiveInfo> orderInfos, JObject jObject)
        {
            // jd is the reply's entry array, and name is the per-entry key holding the result,
            // chosen to match the action DecryptValue called.
            var list = new List<orderSensitiveInfo>();
            var jd = jObject[isSensitive ? "desensitiseInfoList" : "dataInfoList"];
            var name = isSensitive ? "desensitisedData" : "decryptedData";
            // Entries are consumed positionally: each non-blank field of each order takes the next
            // entry, in the order phone, mobile, name, address. This mirrors the order
            // BatchDecrypt is assumed to send them. With 2 orders holding 3 and 2 non-blank
            // fields, entries 0 to 2 belong to the first order and 3 to 4 to the second.
            var entries = jd.AsEnumerable().ToList();
            var num = 0;
            for (var i = 0; i < orderInfos.Count; i++)
            {
                // Each result starts with only the order's identifiers, so blank input fields and
                // fields with no usable entry stay null.
                var info = new orderSensitiveInfo { OrderNo = orderInfos[i].OrderNo, EOrderID = orderInfos[i].EOrderID };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // A positional entry is trusted only when both dataTag and encryptedData match
                    // this order and field. Otherwise, or when the list has no entry at num, the
                    // whole list is searched, so a reordered or shortened response still maps back.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["dataTag"])
                        || orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["encryptedData"]))
                    {
                        // The fallback takes the first entry with the same dataTag and
                        // encryptedData and an errorCode of 0. If none exists the field stays
                        // null. Two equal ciphertexts in one order resolve to the same entry.
                        info.ReceiverPhone = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["dataTag"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["encryptedData"]) == orderInfos[i].ReceiverPhone && ConvertService.ConvertToInt(a["errorCode"]) == 0).FirstOrDefault()?[name]);
                    }
                    else
                    {
                        // On a positional match, a nonzero errorCode leaves the field null rather
                        // than falling back to the search.
                        if (ConvertService.ConvertToInt(entries[num]["errorCode"]) == 0)
                        {
                            info.ReceiverPhone = ConvertService.ConvertToString(entries[num][name]);
                        }
                    }
                    // num advances even when the field stayed null, so later fields keep their
                    // expected positions.
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    // Same match-or-search rule as for ReceiverPhone, applied to ReceiverMobile at
                    // the next position.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["dataTag"])
                        || orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["encryptedData"]))
                    {
                        info.ReceiverMobile = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["dataTag"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["encryptedData"]) == orderInfos[i].ReceiverMobile && ConvertService.ConvertToInt(a["errorCode"]) == 0).FirstOrDefault()?[name]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(entries[num]["errorCode"]) == 0)
                        {
                            info.ReceiverMobile = ConvertService.ConvertToString(entries[num][name]);
                        }
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    // ReceiverName takes the position after ReceiverMobile, or after ReceiverPhone
                    // when the mobile is blank.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["dataTag"])
                        || orderInfos[i].ReceiverName != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["encryptedData"]))
                    {
                        info.ReceiverName = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["dataTag"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["encryptedData"]) == orderInfos[i].ReceiverName && ConvertService.ConvertToInt(a["errorCode"]) == 0).FirstOrDefault()?[name]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(entries[num]["errorCode"]) == 0)
                        {
                            info.ReceiverName = ConvertService.ConvertToString(entries[num][name]);
                        }
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    // ReceiverAddress is the last field of an order, so the next order's first
                    // non-blank field begins at the following position.
                    if (orderInfos[i].EOrderID != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["dataTag"])
                        || orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["encryptedData"]))
                    {
                        info.ReceiverAddress = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["dataTag"]) == orderInfos[i].EOrderID && ConvertService.ConvertToString(a["encryptedData"]) == orderInfos[i].ReceiverAddress && ConvertService.ConvertToInt(a["errorCode"]) == 0).FirstOrDefault()?[name]);
                    }
                    else
                    {
                        if (ConvertService.ConvertToInt(entries[num]["errorCode"]) == 0)
                        {
                            info.ReceiverAddress = ConvertService.ConvertToString(entries[num][name]);
                        }
                    }
                    num++;
                }
                list.Add(info);
            }
            // The output has one entry per input order, in input order.
            return list;
        }
        /// <summary>
        /// 搜索值
        /// </summary>
        private static List<orderSensitiveInfo> SetSearchValue(List<orderSensitiveInfo> orderInfos, JObject jObject)
        {
            // Maps indexInfoList back onto the orders by the same positional method as
            // SetDecryptData, but over six fields, adding KeyWordByPhone and KeyWordByText.
            // Matching uses plainText only; dataTag and errorCode are not checked.
            var list = new List<orderSensitiveInfo>();
            var jd = jObject["indexInfoList"];
            var entries = jd.AsEnumerable().ToList();
            var num = 0;
            for (var i = 0; i < orderInfos.Count; i++)
            {
                var info = new orderSensitiveInfo { OrderNo = orderInfos[i].OrderNo, EOrderID = orderInfos[i].EOrderID };
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverPhone))
                {
                    // Example: one order with ReceiverPhone p and ReceiverName n, and a reply
                    // ordered [n, p]. Entry 0 holds n, so the search finds p's index and num
                    // becomes 1. Then entry 1 holds p, so the search finds n's index.
                    if (orderInfos[i].ReceiverPhone != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        // Because the fallback matches on plainText alone, orders sharing a value
                        // get the same searchIndex, whichever order it was sent for.
                        info.ReceiverPhone = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverPhone).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        // No errorCode check is made, so whatever searchIndex holds is copied, and
                        // a missing key gives the converted null.
                        info.ReceiverPhone = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverMobile))
                {
                    if (orderInfos[i].ReceiverMobile != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        info.ReceiverMobile = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverMobile).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        info.ReceiverMobile = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverName))
                {
                    if (orderInfos[i].ReceiverName != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        info.ReceiverName = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverName).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        info.ReceiverName = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].ReceiverAddress))
                {
                    if (orderInfos[i].ReceiverAddress != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        info.ReceiverAddress = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].ReceiverAddress).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        info.ReceiverAddress = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                // The keyword fields follow the receiver fields in the counter sequence, so their
                // entries are expected after the address entry.
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByPhone))
                {
                    if (orderInfos[i].KeyWordByPhone != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        info.KeyWordByPhone = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByPhone).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        info.KeyWordByPhone = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                if (!string.IsNullOrWhiteSpace(orderInfos[i].KeyWordByText))
                {
                    if (orderInfos[i].KeyWordByText != ConvertService.ConvertToString(entries.ElementAtOrDefault(num)?["plainText"]))
                    {
                        info.KeyWordByText = ConvertService.ConvertToString(jd.Where(a => ConvertService.ConvertToString(a["plainText"]) == orderInfos[i].KeyWordByText).FirstOrDefault()?["searchIndex"]);
                    }
                    else
                    {
                        info.KeyWordByText = ConvertService.ConvertToString(entries[num]["searchIndex"]);
                    }
                    num++;
                }
                // KeyWord, startDate and endDate are not copied into the results.
                list.Add(info);
            }
            return list;
        }
    }
    /// <summary>
    /// Carries one order's receiver fields. The same type holds input values and decrypted, masked
    /// or index output, depending on the call.
    /// </summary>
    public class orderSensitiveInfo
    {
        public string OrderNo { get; set; }
        public string EOrderID { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
        /// <summary>
        /// 搜索关键字
        /// </summary>
        public string KeyWord { get; set; }
        /// <summary>
        /// 搜索关键字-手机
        /// </summary>
        public string KeyWordByPhone { get; set; }
        /// <summary>
        /// 搜索关键字-文字
        /// </summary>
        public string KeyWordByText { get; set; }
        /// <summary>
        /// Carried on the type but not read by either mapping method in this class.
        /// </summary>
        public string startDate { get; set; }
        public string endDate { get; set; }
        /// <summary>
        /// MemberwiseClone gives a shallow copy. Since every property is a string, reassigning one
        /// on the copy leaves the source unchanged.
        /// </summary>
        public orderSensitiveInfo Clone()
        {
            return this.MemberwiseClone() as orderSensitiveInfo;
        }
    }
}
