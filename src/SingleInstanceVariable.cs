/*
 * Process-wide call records. Each ApiLogModel is identified by its ID, normally ApiGuID, and holds
 * one ApiLogParameter per third-party call, found by its guid. Callers add the record before a
 * call; in the tests, the entry whose guid is passed gets its name, request, result and success
 * set.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Brineren.Commons
{
    public static class SingleInstanceVariable
    {
        /// <summary>
        /// 接口调用记录
        /// </summary>
        public static List<ApiLogModel> ApiLogs { get; } = new List<ApiLogModel>();
        /// <summary>
        /// 当前调用记录的ID
        /// </summary>
        public static Guid ApiGuID { get; set; }
    }

    public class ApiLogModel
    {
        public Guid ID { get; set; }
        public List<ApiLogParameter> Parameter { get; set; }
    }

    public class ApiLogParameter
    {
        public Guid guid { get; set; }
        public DateTime RequestDateTime { get; set; }
        public string Result { get; set; }
        public bool IsSuccess { get; set; }
        public string RequestParam { get; set; }
        public string ThirdApiName { get; set; }
    }
}
