/*
 * Runs OrderDecrypt end to end against an ArkServer on a local port and a SQLite database rebuilt
 * once from schema.sql. One Platform fixture is shared by every test in the class, so the server's
 * tokens change whenever a test refreshes them. For that reason, tests read _server.AccessToken
 * and RefreshToken at the moment they store a shop. Each test uses its own shop ID because rows
 * persist between tests. Test orders are encrypted by ArkServer.Encrypt, so only that server's key
 * opens them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Torvoza.Brineren.Api.Interface;
using Torvoza.Brineren.Api.XiaoHongShuSafe;
using Torvoza.Brineren.Commons;
using Torvoza.Common.Dal;
using Xunit;
using XhsArkStub;

namespace Security.Tests
{
    public class OrderDecryptTests : IClassFixture<OrderDecryptTests.Platform>
    {
        /// <summary>
        /// The stand-in on the port that App.config names, and a fresh database from schema.sql.
        /// </summary>
        public class Platform : IDisposable
        {
            public readonly ArkServer Server = new ArkServer("http://127.0.0.1:5081/", "test-app", "test-secret", "test-access", "test-refresh");

            public Platform()
            {
                // File.Delete does nothing when the file is missing, so a first run works; the
                // schema is built before the server starts accepting calls.
                File.Delete("security-tests.db");
                DbHelper.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
                Server.Start();
            }

            public void Dispose()
            {
                Server.Dispose();
            }
        }

        private readonly ArkServer _server;

        public OrderDecryptTests(Platform platform)
        {
            _server = platform.Server;
        }

        /// <summary>
        /// Stores a shop as the example does: credentials encoded, times as text.
        /// </summary>
        private static void StoreShop(string id, string accessToken, string refreshToken, DateTime expires, int platformId = 23)
        {
            string Encode(string text) => Common.Encode(text, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            // Both expiry columns receive the same time; a shop stored under a platform other than
            // the default, such as 7, is expected not to be found.
            DbHelper.ExecuteNonQuery("INSERT INTO ThirdPlatformManagement (KSCustomer_ID, PlatformID, AppKey, AppSecret, SessionKey, SessionKeyExpireTime, RefreshKey, RefreshKeyExpireTime) VALUES (@id, @platformId, @appKey, @appSecret, @sessionKey, @expire, @refreshKey, @expire)",
                new Dictionary<string, object>
                {
                    ["@id"] = id, ["@platformId"] = platformId, ["@appKey"] = Encode("test-app"), ["@appSecret"] = Encode("test-secret"),
                    ["@sessionKey"] = Encode(accessToken), ["@refreshKey"] = Encode(refreshToken), ["@expire"] = expires.ToString("yyyy-MM-dd HH:mm:ss")
                });
        }

        private static DataTable Shops(string id)
        {
            var shops = new DataTable();
            shops.Columns.Add("KSCustomer_ID");
            shops.Rows.Add(id);
            return shops;
        }

        private static List<orderSensitiveInfo> Orders()
        {
            // The first order carries phone, name and address, and the second carries mobile and
            // name, so the results show whether each value lands in its own order and field.
            return new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { OrderNo = "N1", EOrderID = "E1", ReceiverPhone = ArkServer.Encrypt("13800138000"), ReceiverName = ArkServer.Encrypt("张三"), ReceiverAddress = ArkServer.Encrypt("北京市朝阳区1号") },
                new orderSensitiveInfo { OrderNo = "N2", EOrderID = "E2", ReceiverMobile = ArkServer.Encrypt("13912345678"), ReceiverName = ArkServer.Encrypt("李四") }
            };
        }

        private static string LogText()
        {
            // Reads today's log file, and throws when nothing has been logged today.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
        }

        [Fact]
        public void DecryptMapsValuesToTheirOrdersAndMarksTheCallRecord()
        {
            StoreShop("1", _server.AccessToken, _server.RefreshToken, DateTime.Now.AddDays(1));
            SingleInstanceVariable.ApiGuID = Guid.NewGuid();
            var call = new ApiLogParameter { guid = Guid.NewGuid() };
            var other = new ApiLogParameter { guid = Guid.NewGuid() };
            // other shares the record with call, so its untouched state shows that only the entry
            // with the given guid is filled.
            SingleInstanceVariable.ApiLogs.Add(new ApiLogModel { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { other, call } });

            var result = new OrderDecrypt(Shops("1")).DecryptValue(false, "order_detail", "tester", Orders(), call.guid);

            // Fields that are null on input stay null, such as the first order's ReceiverMobile.
            Assert.Equal(("N1", "E1", "13800138000", null, "张三", "北京市朝阳区1号"), (result[0].OrderNo, result[0].EOrderID, result[0].ReceiverPhone, result[0].ReceiverMobile, result[0].ReceiverName, result[0].ReceiverAddress));
            Assert.Equal(("N2", "E2", null, "13912345678", "李四", null), (result[1].OrderNo, result[1].EOrderID, result[1].ReceiverPhone, result[1].ReceiverMobile, result[1].ReceiverName, result[1].ReceiverAddress));
            Assert.True(call.IsSuccess);
            Assert.Equal("data.batchDecrypt", call.ThirdApiName);
            Assert.Contains("\"method\":\"data.batchDecrypt\"", call.RequestParam);
            Assert.Contains("13912345678", call.Result);
            Assert.False(other.IsSuccess);
            Assert.Null(other.Result);

            // A plain phone is not sent, so the response is one entry short of the non-blank fields.
            var shortened = new OrderDecrypt(Shops("1")).DecryptValue(false, "order_detail", "tester", new List<orderSensitiveInfo> { new orderSensitiveInfo { EOrderID = "E3", ReceiverPhone = "13800138000", ReceiverName = ArkServer.Encrypt("王五") } }, Guid.NewGuid());
            // Expects the encrypted name to be decrypted even though the plain phone beside it was
            // not sent.
            Assert.Equal("王五", shortened[0].ReceiverName);
        }

        [Fact]
        public void MaskKeepsTheEndsOfEachValue()
        {
            StoreShop("2", _server.AccessToken, _server.RefreshToken, DateTime.Now.AddDays(1));

            // Masking, traced through the server's Mask: the 11-character phone keeps 3 characters
            // at each end with 5 stars between, the two-character name keeps 1 head character and
            // 0 tail characters, and the 8-character address keeps 2 at each end.
            var result = new OrderDecrypt(Shops("2")).DecryptValue(true, "order_list", "tester", Orders(), Guid.NewGuid());

            Assert.Equal(("138*****000", "张*", "北京****1号"), (result[0].ReceiverPhone, result[0].ReceiverName, result[0].ReceiverAddress));
            Assert.Equal(("139*****678", "李*"), (result[1].ReceiverMobile, result[1].ReceiverName));
        }

        [Fact]
        public void SearchValueGivesTheIndexOfEachFieldAndKeyword()
        {
            StoreShop("3", _server.AccessToken, _server.RefreshToken, DateTime.Now.AddDays(1));
            // The index is the second #-separated part of Encrypt's output, the same HMAC that
            // data.batchIndex returns, so equal texts give equal indexes.
            string Index(string text) => ArkServer.Encrypt(text).Split('#')[1];
            var plain = new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { EOrderID = "E1", ReceiverPhone = "13800138000", ReceiverAddress = "北京市朝阳区1号", KeyWordByPhone = "13912345678", KeyWordByText = "李四" },
                new orderSensitiveInfo { EOrderID = "E2", ReceiverMobile = "13912345678", ReceiverName = "李四" }
            };

            // Plain values go in, and every non-empty field, keyword fields included, is expected
            // back as its index.
            var result = new OrderDecrypt(Shops("3")).SearchValue(plain);

            Assert.Equal((Index("13800138000"), Index("北京市朝阳区1号"), Index("13912345678"), Index("李四")), (result[0].ReceiverPhone, result[0].ReceiverAddress, result[0].KeyWordByPhone, result[0].KeyWordByText));
            Assert.Equal((Index("13912345678"), Index("李四")), (result[1].ReceiverMobile, result[1].ReceiverName));
        }

        [Fact]
        public void OpensByShopIdAndByPlainCredentials()
        {
            StoreShop("4", _server.AccessToken, _server.RefreshToken, DateTime.Now.AddDays(1));

            // The shop-ID constructor reads stored credentials, while the three-string one takes
            // the app key, secret and access token as plain text.
            Assert.Equal("李四", new OrderDecrypt("4").DecryptValue(false, "order_detail", "tester", Orders(), Guid.NewGuid())[1].ReceiverName);
            Assert.Equal("李四", new OrderDecrypt("test-app", "test-secret", _server.AccessToken).DecryptValue(false, "order_detail", "tester", Orders(), Guid.NewGuid())[1].ReceiverName);
            var orders = Orders();
            // A rejected access token is expected to give back the very list that was passed in,
            // not a copy.
            Assert.Same(orders, new OrderDecrypt("test-app", "test-secret", "wrong-token").DecryptValue(false, "order_detail", "tester", orders, Guid.NewGuid()));
        }

        [Fact]
        public void NoStoredShopOfThePlatformThrows()
        {
            StoreShop("5", _server.AccessToken, _server.RefreshToken, DateTime.Now.AddDays(1), platformId: 7);

            // The constructor itself throws, both for a shop stored under platform 7 and for an ID
            // with no row.
            Assert.Equal("没有找到对应的小红书店铺信息!", Assert.Throws<Exception>(() => new OrderDecrypt(Shops("5"))).Message);
            Assert.Equal("没有找到对应的小红书店铺信息!", Assert.Throws<Exception>(() => new OrderDecrypt(Shops("none"))).Message);
        }

        [Fact]
        public void TokenNearExpiryIsRefreshedAndStoredEncoded()
        {
            var oldRefresh = _server.RefreshToken;
            // Twenty minutes to expiry is expected to trigger a refresh and thirty minutes is not,
            // so the refresh margin lies between the two.
            StoreShop("6", _server.AccessToken, oldRefresh, DateTime.Now.AddMinutes(20));

            var result = new OrderDecrypt(Shops("6")).DecryptValue(false, "order_detail", "tester", Orders(), Guid.NewGuid());

            Assert.Equal("张三", result[0].ReceiverName);
            // The server rotates both tokens on refresh, so the refresh token must be different
            // afterwards.
            Assert.NotEqual(oldRefresh, _server.RefreshToken);
            var row = DbHelper.ExecuteDataTable("SELECT * FROM ThirdPlatformManagement WHERE KSCustomer_ID = '6'").Rows[0];
            string Decode(object text) => Common.Decode(text.ToString(), GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
            // The stored tokens must decode to the server's new ones, so they are written encoded
            // with the same key and IV.
            Assert.Equal((_server.AccessToken, _server.RefreshToken), (Decode(row["SessionKey"]), Decode(row["RefreshKey"])));
            // ShopID is the sellerId that the server returns, which is seller- followed by the app
            // ID.
            Assert.Equal(("seller-test-app", "1", "SYSTEM"), (row["ShopID"].ToString(), row["AuthStatus"].ToString(), row["Operator"].ToString()));
            // The server's expiries lie 7 and 30 days ahead, and the one-minute windows allow for
            // test run time.
            Assert.InRange(DateTime.Parse(row["SessionKeyExpireTime"].ToString()), DateTime.Now.AddDays(7).AddMinutes(-1), DateTime.Now.AddDays(7));
            Assert.InRange(DateTime.Parse(row["RefreshKeyExpireTime"].ToString()), DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));
            Assert.InRange(DateTime.Parse(row["UpdateTime"].ToString()), DateTime.Now.AddMinutes(-1), DateTime.Now);

            // Half an hour from expiry is far enough: no refresh.
            var current = _server.RefreshToken;
            StoreShop("7", _server.AccessToken, current, DateTime.Now.AddMinutes(30));
            new OrderDecrypt(Shops("7")).DecryptValue(false, "order_detail", "tester", Orders(), Guid.NewGuid());
            Assert.Equal(current, _server.RefreshToken);
        }

        [Fact]
        public void RefusedRefreshGivesTheInputBackAndLogsWithoutTokens()
        {
            StoreShop("8", _server.AccessToken, "stale-refresh-token", DateTime.Now.AddMinutes(-5));
            var orders = Orders();

            // An expiry five minutes in the past forces a refresh, which the server refuses
            // because the stored refresh token is not its own, so the same orders list comes back.
            Assert.Same(orders, new OrderDecrypt(Shops("8")).DecryptValue(false, "order_detail", "tester", orders, Guid.NewGuid()));

            var log = LogText();
            // The log keeps the refresh request with its token replaced by ***.
            Assert.Contains("\"method\":\"oauth.refreshToken\",\"refreshToken\":\"***\"", log);
            Assert.DoesNotContain("stale-refresh-token", log);
        }

        [Fact]
        public void IsEncryptDataAcceptsOnlyCiphertext()
        {
            // Only output shaped like Encrypt's is expected to count as ciphertext; blank text and
            // a string with the same # layout but short parts are refused.
            Assert.True(ApiEncryptClient.IsEncryptData(ArkServer.Encrypt("13800138000")));
            Assert.False(ApiEncryptClient.IsEncryptData("13800138000"));
            Assert.False(ApiEncryptClient.IsEncryptData(" "));
            Assert.False(ApiEncryptClient.IsEncryptData("#ab=#abcd#1##"));
        }

        [Fact]
        public void GetSignIsTheMd5OfTheSignedText()
        {
            var client = new ApiEncryptClient(new ApiInfo { AppKey = "test-app", AppSecret = "test-secret" });

            // The expected hash is fixed, so any change to what goes into the signed text, or to
            // its encoding, breaks this test.
            Assert.Equal("d76a98950f4c3cac35952446a3ac9285", client.GetSign("data.batchDecrypt", "1700000000"));
        }
    }
}
