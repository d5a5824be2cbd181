/*
 * Updates several columns of one row, matched on a key column, in a single parameterised UPDATE.
 */
using System.Collections.Generic;
using Torvoza.Common.Dal;

namespace Torvoza.Brineren.NewDal
{
    public class KS2_Commons
    {
        /// <summary>
        /// 按主键更新多列：columns与values都以逗号分隔，按位置对应
        /// </summary>
        public int UpdateTableColumnValue(string table, string keyColumn, string keyValue, string columns, string values)
        {
            // The i-th name pairs with the i-th value: columns SessionKey,RefreshKey and values
            // a,b give SessionKey = @p0, RefreshKey = @p1. A value containing a comma splits in
            // two, and fewer values than names throws IndexOutOfRangeException.
            var names = columns.Split(',');
            var vals = values.Split(',');
            var parameters = new Dictionary<string, object> { ["@key"] = keyValue };
            var sets = new List<string>();
            for (var i = 0; i < names.Length; i++)
            {
                sets.Add(names[i] + " = @p" + i);
                parameters["@p" + i] = vals[i];
            }
            return DbHelper.ExecuteNonQuery("UPDATE " + table + " SET " + string.Join(", ", sets) + " WHERE " + keyColumn + " = @key", parameters);
        }
    }
}
