using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELRELIX.Services
{
    internal static class PaginationService
    {
        /// <summary>
        /// The records of the 1-based page pageNo; empty past the end.
        /// </summary>
        public static List<JObject> GetPage(IReadOnlyList<JObject> records, int pageNo, int pageSize)
        {
            List<JObject> page = new List<JObject>();
            for (int i = (pageNo - 1) * pageSize; i >= 0 && i < records.Count && page.Count < pageSize; i++)
            {
                page.Add(records[i]);
            }

            return page;
        }
    }
}
