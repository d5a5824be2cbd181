/*
 * Seeds one shop's encoded credentials in SQLite, reads a JSON list of orders, registers a call
 * record and runs OrderDecrypt in the mode named by the first argument. The shop row must exist
 * before OrderDecrypt is built from the one-row shops table. The record in
 * SingleInstanceVariable.ApiLogs must exist before DecryptValue is given call.guid. The result is
 * printed as indented JSON, and for decrypt and desensitise the call record is printed as well.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Torvoza.Brineren.Api.XiaoHongShuSafe;
using Torvoza.Brineren.Commons;
using Torvoza.Common.Dal;

namespace Example
{
    /// <summary>
    /// The caller's part: stores the demo shop, then decrypts, masks or indexes the orders of a file.
    /// Usage: decrypt|desensitise|search orders.json
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The whole schema script is sent as one command on every run, before the shop lookup
            // that needs its table.
            DbHelper.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            var shop = new Dictionary<string, object> { ["@id"] = "1001" };
            // The seed is written only when no row for shop 1001 exists, so a rerun keeps the
            // first row as it is.
            if (DbHelper.ExecuteDataTable("SELECT AutoID FROM ThirdPlatformManagement WHERE KSCustomer_ID = @id", shop).Rows.Count == 0)
            {
                // The stand-in's demo credentials, with a token that expires in 10 minutes, so the first call refreshes it.
                shop["@appKey"] = Common.Encode("demo-app", GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                shop["@appSecret"] = Common.Encode("demo-secret", GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                shop["@sessionKey"] = Common.Encode("demo-access", GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                // Times are stored as text in this format, which Common.GetApiInfo parses back
                // into DateTime values.
                shop["@expire"] = DateTime.Now.AddMinutes(10).ToString("yyyy-MM-dd HH:mm:ss");
                shop["@refreshKey"] = Common.Encode("demo-refresh", GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                shop["@refreshExpire"] = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd HH:mm:ss");
                DbHelper.ExecuteNonQuery("INSERT INTO ThirdPlatformManagement (KSCustomer_ID, PlatformID, AppKey, AppSecret, SessionKey, SessionKeyExpireTime, RefreshKey, RefreshKeyExpireTime) VALUES (@id, 23, @appKey, @appSecret, @sessionKey, @expire, @refreshKey, @refreshExpire)", shop);
            }

            // args[1] is the orders file, so with fewer than two arguments this line throws
            // IndexOutOfRangeException.
            var orders = JsonConvert.DeserializeObject<List<orderSensitiveInfo>>(File.ReadAllText(args[1]));
            // The record's ID is the current ApiGuID and its one entry is call, whose guid
            // DecryptValue receives below; in the tests, the entry with the passed guid is the one
            // that gets filled.
            SingleInstanceVariable.ApiGuID = Guid.NewGuid();
            var call = new ApiLogParameter { guid = Guid.NewGuid() };
            SingleInstanceVariable.ApiLogs.Add(new ApiLogModel { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { call } });

            // A table with one KSCustomer_ID column and one row, the shape that
            // KS2_SafeLog.GetKsCustomerSessionKey reads.
            var shops = new DataTable();
            shops.Columns.Add("KSCustomer_ID");
            shops.Rows.Add("1001");
            // Below, any first argument other than search or desensitise, decrypt included, takes
            // the plain decrypt path.
            var orderDecrypt = new OrderDecrypt(shops);
            // Search indexes are made from plain values, so search first decrypts the orders.
            var result = args[0] == "search"
                ? orderDecrypt.SearchValue(orderDecrypt.DecryptValue(false, "order_detail", "example", orders, call.guid))
                : orderDecrypt.DecryptValue(args[0] == "desensitise", "order_detail", "example", orders, call.guid);
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            // In search mode the inner decrypt also gets call.guid, but the record is printed only
            // for the other modes.
            if (args[0] != "search")
            {
                Console.WriteLine(JsonConvert.SerializeObject(call, Formatting.Indented));
            }
        }
    }
}
