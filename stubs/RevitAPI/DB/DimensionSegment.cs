// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>One measured piece of a dimension string, between two stations along its line.</summary>
    public partial class DimensionSegment
    {
        readonly Line line;
        readonly double a, b;

        internal DimensionSegment(Line line, double a, double b) { this.line = line; this.a = a; this.b = b; }

        public double? Value { get { return Math.Abs(b - a); } }
        public XYZ Origin { get { return line.GetEndPoint(0).Add(line.Direction.Multiply((a + b) / 2)); } }
        /// <summary>The length in millimetres, as a metric project shows it.</summary>
        public string ValueString { get { return Math.Round(Math.Abs(b - a) * 304.8).ToString(CultureInfo.InvariantCulture); } }
        public XYZ TextPosition { get { return Origin; } }
    }
}
