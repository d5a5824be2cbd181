/*
 * Reads one shop's credential row from ThirdPlatformManagement by KSCustomer_ID and copies it into
 * an ApiInfo. Keys and tokens keep their stored form, and the two expiry columns are parsed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Brineren.Api.Common
{
    public class Common
    {
        /// <summary>
        /// 店铺的授权信息，值按库中保存的原样（已编码）返回；没有时返回null
        /// </summary>
        public ApiInfo GetApiInfo(string ksCustomerId)
        {
            var dt = DbHelper.ExecuteDataTable("SELECT AutoID, AppKey, AppSecret, SessionKey, SessionKeyExpireTime, RefreshKey, RefreshKeyExpireTime FROM ThirdPlatformManagement WHERE KSCustomer_ID = @id",
                new Dictionary<string, object> { ["@id"] = ksCustomerId });
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            // Rows are matched on KSCustomer_ID alone, whatever their PlatformID, and only the
            // first returned row is used.
            var row = dt.Rows[0];
            return new ApiInfo
            {
                AutoID = ConvertService.ConvertToString(row["AutoID"]),
                AppKey = ConvertService.ConvertToString(row["AppKey"]),
                AppSecret = ConvertService.ConvertToString(row["AppSecret"]),
                SessionKey = ConvertService.ConvertToString(row["SessionKey"]),
                SessionKeyExpireTime = ToDateTime(row["SessionKeyExpireTime"]),
                RefreshKey = ConvertService.ConvertToString(row["RefreshKey"]),
                RefreshKeyExpireTime = ToDateTime(row["RefreshKeyExpireTime"])
            };
        }

        /// <summary>
        /// Empty, DBNull or unparseable values give DateTime.MinValue, because TryParse sets the
        /// out value to default on failure; text in the yyyy-MM-dd HH:mm:ss form parses under the
        /// current culture.
        /// </summary>
        private static DateTime ToDateTime(object value)
        {
            DateTime.TryParse(ConvertService.ConvertToString(value), out var time);
            return time;
        }
    }
}
