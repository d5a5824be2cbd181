// Stand-in for the XiaoHongShu open platform's single endpoint, for tests and the example only: it is
// not the platform. It checks the app and the signature of every call, issues and rotates tokens, and
// decrypts, masks and indexes text that it encrypted itself under its own key.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace XhsArkStub
{
    public class ArkServer : IDisposable
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("XhsArkStub stand-in key"));
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _appId;
        private readonly string _appSecret;
        private readonly object _lock = new object();

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }

        public ArkServer(string prefix, string appId, string appSecret, string accessToken, string refreshToken)
        {
            _listener.Prefixes.Add(prefix);
            _appId = appId;
            _appSecret = appSecret;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 6 && args[0] == "serve")
            {
                using var server = new ArkServer(args[1], args[2], args[3], args[4], args[5]);
                server.Start();
                Console.WriteLine("XhsArkStub (stand-in for the XiaoHongShu open platform) listening on " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            else if (args.Length > 1 && args[0] == "encrypt")
            {
                foreach (var text in args.Skip(1))
                {
                    Console.WriteLine(Encrypt(text));
                }
            }
            else
            {
                Console.Error.WriteLine("usage: serve <prefix> <appId> <appSecret> <accessToken> <refreshToken> | encrypt <text>...");
                Environment.Exit(2);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// #search index#Base64 of IV and AES-CBC ciphertext#1##
        /// </summary>
        public static string Encrypt(string text)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return "#" + Index(text) + "#" + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray()) + "#1##";
        }

        private static string Decrypt(string data)
        {
            try
            {
                var parts = data.Split('#');
                var bytes = Convert.FromBase64String(parts[2]);
                using var aes = Aes.Create();
                aes.Key = Key;
                var text = Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
                return Index(text) == parts[1] ? text : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Index(string text)
        {
            return Convert.ToBase64String(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(text)));
        }

        private static string Mask(string text)
        {
            var head = Math.Min(text.Length, Math.Max(1, text.Length / 3));
            var tail = text.Length / 3;
            return text.Substring(0, head) + new string('*', Math.Max(0, text.Length - head - tail)) + text.Substring(text.Length - tail);
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                JsonObject answer;
                try
                {
                    var request = JsonNode.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    lock (_lock)
                    {
                        answer = Answer(request);
                    }
                }
                catch (Exception ex)
                {
                    answer = Reply(false, "bad request: " + ex.Message);
                }
                var body = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        private JsonObject Answer(JsonNode request)
        {
            var method = request["method"]?.ToString();
            var signed = method + "?appId=" + request["appId"] + "&timestamp=" + request["timestamp"] + "&version=" + request["version"] + _appSecret;
            var sign = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
            if (request["appId"]?.ToString() != _appId || request["sign"]?.ToString() != sign)
            {
                return Reply(false, "invalid appId or sign");
            }
            if (method == "oauth.refreshToken")
            {
                if (request["refreshToken"]?.ToString() != RefreshToken)
                {
                    return Reply(false, "invalid refresh token");
                }
                AccessToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                RefreshToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                var now = DateTimeOffset.UtcNow;
                return Reply(true, "", new JsonObject
                {
                    ["accessToken"] = AccessToken,
                    ["accessTokenExpiresAt"] = now.AddDays(7).ToUnixTimeMilliseconds(),
                    ["refreshToken"] = RefreshToken,
                    ["refreshTokenExpiresAt"] = now.AddDays(30).ToUnixTimeMilliseconds(),
                    ["sellerId"] = "seller-" + _appId
                });
            }
            if (request["accessToken"]?.ToString() != AccessToken)
            {
                return Reply(false, "invalid access token");
            }
            var items = request["dataList"].AsArray();
            switch (method)
            {
                case "data.batchDecrypt":
                    return Reply(true, "", new JsonObject { ["dataInfoList"] = Open(items, "decryptedData", text => text) });
                case "data.batchDesensitise":
                    return Reply(true, "", new JsonObject { ["desensitiseInfoList"] = Open(items, "desensitisedData", Mask) });
                case "data.batchIndex":
                    return Reply(true, "", new JsonObject
                    {
                        ["indexInfoList"] = new JsonArray(items.Select(item => (JsonNode)new JsonObject
                        {
                            ["plainText"] = item["text"]?.ToString(),
                            ["searchIndex"] = Index(item["text"]?.ToString() ?? "")
                        }).ToArray())
                    });
                default:
                    return Reply(false, "unknown method " + method);
            }
        }

        private static JsonArray Open(JsonArray items, string field, Func<string, string> shape)
        {
            return new JsonArray(items.Select(item =>
            {
                var data = item["encryptedData"]?.ToString();
                var text = data == null ? null : Decrypt(data);
                return (JsonNode)new JsonObject
                {
                    ["dataTag"] = item["referId"]?.ToString(),
                    ["encryptedData"] = data,
                    [field] = text == null ? null : shape(text),
                    ["errorCode"] = text == null ? 1001 : 0,
                    ["errorMsg"] = text == null ? "decrypt failed" : ""
                };
            }).ToArray());
        }

        private static JsonObject Reply(bool success, string msg, JsonObject data = null)
        {
            return new JsonObject { ["success"] = success, ["msg"] = msg, ["data"] = data };
        }
    }
}
