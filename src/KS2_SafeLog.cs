/*
 * Looks up the stored token and expiry of each shop listed in a DataTable, for one platform, in a
 * single query.
 */
using System.Collections.Generic;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Brineren.Dal.Safe
{
    public class KS2_SafeLog
    {
        /// <summary>
        /// 指定平台下、dtKSCust中KSCustomer_ID对应的店铺授权信息
        /// </summary>
        public DataTable GetKsCustomerSessionKey(int platformId, DataTable dtKSCust)
        {
            var parameters = new Dictionary<string, object> { ["@platformId"] = platformId };
            var names = new List<string>();
            // Each row gets its own parameter, so IDs 1 and 2 give IN (@id0, @id1). A duplicated
            // ID still matches its row once. An empty table gives IN (), which SQLite allows and
            // which matches nothing.
            foreach (DataRow row in dtKSCust.Rows)
            {
                var name = "@id" + names.Count;
                names.Add(name);
                parameters[name] = ConvertService.ConvertToString(row["KSCustomer_ID"]);
            }
            return DbHelper.ExecuteDataTable("SELECT KSCustomer_ID, SessionKey, SessionKeyExpireTime FROM ThirdPlatformManagement WHERE PlatformID = @platformId AND KSCustomer_ID IN (" + string.Join(", ", names) + ")", parameters);
        }
    }
}
