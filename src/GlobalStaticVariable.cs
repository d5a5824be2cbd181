/*
 * Key and IV texts, eight bytes each, for Common.Encode and Decode of stored credentials.
 */
namespace Torvoza.Brineren.Commons
{
    public static class GlobalStaticVariable
    {
        /// <summary>
        /// 授权信息加密的密钥和向量（8位）
        /// </summary>
        public static string SetKEY = "Tv8rNz4k";
        public static string SetVI = "Br1n3r0v";
    }
}
