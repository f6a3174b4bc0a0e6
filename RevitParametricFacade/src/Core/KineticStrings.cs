/*
 * Holds the data for a facade of kinetic fins. KineticFin is the record for one fin, with its
 * index, position and motion values. KineticFinParameters carries the designer's settings with
 * their defaults: fin sizes and shape, motion curves, push zones, rib patterns, and bench and
 * canopy options.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>One fin: its position and motion values.</summary>
    public class KineticFin
    {
        public double Pos, A0, A1, Rot, Twist, DepthM, Off;
        public int Index;
    }

    /// <summary>Designer settings for the fins.</summary>
    public class KineticFinParameters
    {
        public double Width = 5, Spacing = 5, Depth = 30, Margin = 5;
        public double MaxHeight = 800;
        public FinShape Shape;
        public FinDirection Direction;
        public bool Invert, AvoidOpenings = true, AvoidText = true;

        /// <summary>
        /// Each motion curve starts from its own default control array; Height is the only one
        /// built with true as its first argument.
        /// </summary>
        public MotionCurve Height   = new MotionCurve(true,  new double[] { 0, 3, 0.5, 4.5, 1, 3 });
        public MotionCurve Rotation = new MotionCurve(false, new double[] { 0, 0, 1, 0 });
        public MotionCurve Twist    = new MotionCurve(false, new double[] { 0, 0, 1, 0 });
        public MotionCurve Scale    = new MotionCurve(false, new double[] { 0, 1, 1, 1 });
        public MotionCurve Offset   = new MotionCurve(false, new double[] { 0, 0, 1, 0 });

        public int Anchor;
        public bool HeightRelative;
        public bool FillHeight;
        public int Output = 0;
        /// <summary>
        /// The default material is one of the names that the photo modelling prompt also offers.
        /// </summary>
        public string Material = "Pelvatra - Charcoal Metal";

        /// <summary>
        /// Two push zones, each off by default, each with U and V ranges and a push distance.
        /// </summary>
        public bool Push1 = false; public double Push1U0 = 0, Push1U1 = 1, Push1V0 = 0, Push1V1 = 1.2; public double Push1Dist = 0.4;
        public bool Push2 = false; public double Push2U0 = 0, Push2U1 = 1, Push2V0 = 3.6, Push2V1 = 4.8; public double Push2Dist = 0.4;

        public int Style = 0;
        public int RibPattern = 1;
        /// <summary>
        /// Rib settings that go with Style and RibPattern; RibSeed starts at 1.
        /// </summary>
        public int RibSteps = 6, RibCount = 6, RibSeed = 1;
        public double RibAmp = 15, RibSize = 1.5, RibAngle = 30, RibSize2 = 0.8, RibCU = 50, RibCV = 50, RibMinDepth = 2;
        public int RibPattern2;
        public int RibEdge = 0;
        public double RibAmp2, RibAngle2, RibSwirl, RibExtent;
        public bool RibFadeEdges = false;
        public double RibAlternate = 0, RibRandom = 0;

        public bool BenchUndercut = true;
        public double BenchHeight = 45, BenchDepth = 55, BenchBlend = 70;
        /// <summary>
        /// Bench and canopy are both off by default; their depth, height and blend values apply
        /// once they are enabled.
        /// </summary>
        public bool Bench = false;
        public double BenchU0 = 0, BenchU1 = 100, BenchWave;
        public bool Canopy = false;
        public double CanopyDepth = 80, CanopyWave, CanopyBlend = 110;
    }
}
