// Stand-in for the outside cartography mod (NullCartography.Core): a chart record and its markers.
using System.Collections.Generic;

namespace NullCartography.Core
{
    /// <summary>One chart sheet: a square of ink values, its place on the map and its markers.</summary>
    public class ChartRecord
    {
        public int Id;
        /// <summary>Side length in cells; Ink holds Size × Size bytes, row by row.</summary>
        public int Size;
        public byte[] Ink;
        public List<ChartMarker> Markers = new List<ChartMarker>();
        public bool Sealed;
        /// <summary>The sheet's place in the grid of sheets of its scale.</summary>
        public int SheetX;
        public int SheetZ;
        public int Scale;
    }

    /// <summary>A stamp drawn on a chart cell.</summary>
    public class ChartMarker
    {
        public int Col;
        public int Row;
        public string Stamp;
    }
}
