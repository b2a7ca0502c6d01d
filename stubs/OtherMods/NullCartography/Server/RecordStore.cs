// Stand-in for the outside cartography mod (NullCartography.Server): the server's store of chart records.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NullCartography.Core;

namespace NullCartography.Server
{
    /// <summary>Chart records by id; saved with the world when something changed.</summary>
    public class RecordStore
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        private readonly Dictionary<int, ChartRecord> charts = new Dictionary<int, ChartRecord>();
        private int nextId = 1;

        /// <summary>True when a record was made, changed or removed since the last save.</summary>
        public bool Changed { get; private set; }

        public ChartRecord GetChart(int id) => charts.TryGetValue(id, out var r) ? r : null;

        /// <summary>Makes a blank record with a new id.</summary>
        public ChartRecord NewChart(int size, int sheetX, int sheetZ, int scale)
        {
            var rec = new ChartRecord
            {
                Id = nextId++, Size = size, Ink = new byte[size * size],
                SheetX = sheetX, SheetZ = sheetZ, Scale = scale
            };
            charts[rec.Id] = rec;
            Changed = true;
            return rec;
        }

        // Not inlined, so a patch on it runs for every caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkChartDirty(int id)
        {
            if (charts.ContainsKey(id)) Changed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveChart(int id)
        {
            if (charts.Remove(id)) Changed = true;
        }

        private class Saved
        {
            public int NextId { get; set; }
            public List<ChartRecord> Charts { get; set; }
        }

        public byte[] ToBytes()
        {
            Changed = false;
            return JsonSerializer.SerializeToUtf8Bytes(new Saved { NextId = nextId, Charts = charts.Values.OrderBy(c => c.Id).ToList() }, Json);
        }

        /// <summary>Replaces the records with the saved ones (none for null data).</summary>
        public void FromBytes(byte[] data)
        {
            charts.Clear();
            nextId = 1;
            Changed = false;
            if (data == null) return;
            var s = JsonSerializer.Deserialize<Saved>(data, Json);
            foreach (var c in s?.Charts ?? new List<ChartRecord>()) charts[c.Id] = c;
            nextId = System.Math.Max(s?.NextId ?? 1, charts.Count == 0 ? 1 : charts.Keys.Max() + 1);
        }
    }
}
