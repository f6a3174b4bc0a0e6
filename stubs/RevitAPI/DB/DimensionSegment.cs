// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>One measured piece of a dimension string, between two stations along its line.</summary>
    public partial class DimensionSegment
    {
        readonly Dimension dimension;
        readonly int index;
        readonly double a, b;

        // Segment index, or -1 for the whole string (first station to last).
        internal DimensionSegment(Dimension dimension, int index)
        {
            this.dimension = dimension;
            this.index = index;
            a = dimension.stations[index < 0 ? 0 : index];
            b = dimension.stations[index < 0 ? dimension.stations.Count - 1 : index + 1];
        }

        public double? Value { get { return Math.Abs(b - a); } }
        public XYZ Origin { get { return dimension.line.GetEndPoint(0).Add(dimension.line.Direction.Multiply((a + b) / 2)); } }
        /// <summary>The length in millimetres, as a metric project shows it.</summary>
        public string ValueString { get { return Math.Round(Math.Abs(b - a) * 304.8).ToString(CultureInfo.InvariantCulture); } }

        /// <summary>Where the value is written: at the middle of the segment unless it was moved.</summary>
        public XYZ TextPosition
        {
            get { return dimension.textPositions[Math.Max(0, index)] ?? Origin; }
            set { dimension.textPositions[Math.Max(0, index)] = value; }
        }

        public bool IsTextPositionAdjustable() { return true; }
    }
}
