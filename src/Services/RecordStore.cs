using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace MELRELIX.Services
{
    /// <summary>
    /// The records read from the device, in arrival order, and the table head that names their
    /// fields.
    /// </summary>
    internal sealed class RecordStore
    {
        private readonly List<JObject> records = new List<JObject>();

        /// <summary>
        /// Entries of the form {"item": field key, "name": display name}.
        /// </summary>
        public JObject[] TableHead { get; private set; }

        /// <summary>
        /// True when the head was made from a record's field names rather than sent by the device.
        /// </summary>
        public bool IsTableHeadInferred { get; private set; }

        public bool HasTableHead => TableHead != null && TableHead.Length > 0;

        public IReadOnlyList<JObject> Records => records;

        public bool HasRecords => records.Count > 0;

        public int Count => records.Count;

        public void SetTableHead(JObject[] tableHead, bool inferred)
        {
            TableHead = tableHead;
            IsTableHeadInferred = inferred;
        }

        public void AddRecord(JObject record)
        {
            records.Add(record);
        }

        public void ResetRecords()
        {
            records.Clear();
        }

        public void ResetAll()
        {
            ResetRecords();
            SetTableHead(null, false);
        }
    }
}
