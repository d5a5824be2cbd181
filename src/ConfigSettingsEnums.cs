namespace Torvoza.Brineren.Commons
{
    /// <summary>
    /// appSettings中的配置项
    /// </summary>
    public enum ConfigSettingsEnums
    {
        /// <summary>
        /// 成功的接口调用是否保存日志
        /// </summary>
        IsApiSaveLog,
        /// <summary>
        /// 小红书接口地址，为空时用默认地址
        /// </summary>
        XhsRootUrl
    }
}
