/*
 * Holds one shop's credentials as Common.GetApiInfo reads them: the strings still encoded as
 * stored, and each expiry at DateTime.MinValue when its stored text does not parse.
 */
using System;

namespace Torvoza.Brineren.Api.Interface
{
    /// <summary>
    /// 店铺授权信息
    /// </summary>
    public class ApiInfo
    {
        public string AutoID { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SessionKey { get; set; }
        public DateTime SessionKeyExpireTime { get; set; }
        public string RefreshKey { get; set; }
        public DateTime RefreshKeyExpireTime { get; set; }
    }
}
