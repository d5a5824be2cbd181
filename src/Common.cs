/*
 * Provides a synchronous HTTP POST, an appSettings lookup, and DES-CBC encoding of strings with
 * Base64 output. Encode and Decode are inverses only under the same key and IV, and each of these
 * must be eight UTF-8 bytes, as GlobalStaticVariable supplies.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Brineren.Commons
{
    public static class Common
    {
        /// <summary>
        /// POST请求，timeout为毫秒，返回响应内容
        /// </summary>
        public static string PostHttpResponse(string url, string postData, int timeout, string contentType = "application/json", Dictionary<string, string> headers = null, string encoding = "UTF-8")
        {
            // A new client is made for each call; the timeout covers the whole request, and
            // exceeding it throws rather than returning.
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) };
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(postData, Encoding.GetEncoding(encoding), contentType)
            };
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Headers that belong to the content, such as Content-Type, are refused by
                    // request headers and skipped without error; the content type comes from
                    // contentType instead.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            // Send blocks the calling thread, and the body is returned whatever the HTTP status
            // code.
            using var response = client.Send(request);
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// 读取配置appSettings，没有时返回null
        /// </summary>
        public static string GetSettingsValue(ConfigSettingsEnums setting)
        {
            return ConfigurationManager.AppSettings[setting.ToString()];
        }

        /// <summary>
        /// DES加密（CBC），返回Base64
        /// </summary>
        public static string Encode(string text, string key, string iv)
        {
            using var des = DES.Create();
            // DES needs an eight-byte key, so any other length throws; for example, the eight-byte
            // text demo-app pads to 16 bytes of ciphertext, which is 24 Base64 characters.
            des.Key = Encoding.UTF8.GetBytes(key);
            return Convert.ToBase64String(des.EncryptCbc(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(iv)));
        }

        /// <summary>
        /// DES解密（CBC），输入为Base64
        /// </summary>
        public static string Decode(string text, string key, string iv)
        {
            using var des = DES.Create();
            des.Key = Encoding.UTF8.GetBytes(key);
            // Text that is not Base64 throws FormatException before any decryption.
            return Encoding.UTF8.GetString(des.DecryptCbc(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(iv)));
        }
    }
}
