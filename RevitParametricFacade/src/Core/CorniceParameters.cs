/*
 * Holds cornice settings as public fields, which CorniceModel reads. Unset fields keep the
 * defaults below, and Profile, Placement and Side start at their enum zero value.
 */
namespace RevitParametricFacade.Core
{
    public class CorniceParameters
    {
        public CorniceProfile Profile;
        public CornicePlacement Placement;
        public CorniceSide Side;
        public double Offset;
        public double DropBelowTop;
        /// <summary>
        /// 0 means no corbel; 1 to 6 select CorbelUnit shapes; 7 and up select CorbelModel catalog
        /// entries.
        /// </summary>
        public int Corbel;
        public double Height = 0.6;
        public double Projection = 0.45;
        public double Elevation = 3.0;
        public double BlockSize = 0.09;
        public double BlockSpacing = 0.18;
        public double Waves = 3.0;
        public double Amplitude = 0.15;
        public bool CutAtOpenings = true;
        public bool ExtendEnds = true;
        public string Material = "Pelvatra - GRC Stone";
        public double CorbelSpacing = 0.9;
        public double CorbelWidth = 0.18;
        public double CorbelDrop = 0.45;
        public double CorbelReach = 0.85;
        public int CorbelDetail = 1;
    }
}
