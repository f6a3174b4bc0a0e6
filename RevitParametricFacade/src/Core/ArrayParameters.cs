/*
 * Holds the settings for an array of copies as public fields with default values. The class has no
 * behaviour of its own, so any checking of counts, spacings or ranges is left to the code that
 * reads it.
 */
namespace RevitParametricFacade.Core
{
    public class ArrayParameters
    {
        /// <summary>
        /// These are fields rather than properties, so every reader of one instance sees and can
        /// change the same values. Copying the settings means creating a new object and setting
        /// each field on it.
        /// </summary>
        public ArrayMode Mode = ArrayMode.Grid;
        public int CountX = 5, CountY = 3, CountZ = 1;
        public double SpacingX = 2, SpacingY = 2, SpacingZ = 3;
        public double Radius = 6, TotalAngle = 360;
        public bool FaceCentre = true;
        public double WaveAmplitude = 1, WaveLength = 10;

        public double RotateStep;          // degrees added per copy
        public double RandomRotation;      // ± degrees
        public double RandomOffset;        // ± metres
        public ScaleMode Scale = ScaleMode.Off;
        public string ScaleParam = "";
        public double ScaleMin = 0.8, ScaleMax = 1.2;
        public int Seed = 3;
        /// <summary>
        /// Only the field names point to the modes and features these settings belong to; nothing
        /// in this class ties one field to another.
        /// </summary>
        public bool SkipFirst = true;

        public double StageLength = 12, StageWidth = 8;
        public int Sides = 3, PolySides = 8;

        public int Aisles = 2;
        public double AisleWidth = 1.2;
        public bool StaggerRows = true;

        public int Facing = 4;

        public double TierBackGap = 0.05;

        public int RowsPerStep = 1;
        public string RowHeights = "";     // custom row heights, comma separated
        public double TierSetback = 0.45;
        public double TierEndMargin = 0.3;

        public bool DirectShape = false;   // one object instead of family instances
        public bool ClearGap = false;

        public string SeatType = "";
        public double OffsetX, OffsetY, OffsetZ;
        public bool PathTangent = true;
        public bool PathByCount = false;   // count instead of spacing
        public double GroupGap = 0.3;

        public bool TierFlip = false;
    }
}
