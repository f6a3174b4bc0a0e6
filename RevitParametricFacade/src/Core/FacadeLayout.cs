using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>Everything the engine generates from one settings set.</summary>
    public class FacadeLayout
    {
        public List<Piece> Pieces = new List<Piece>();
        public List<Fin> Fins = new List<Fin>();
        public List<SculptFin> Sculpt = new List<SculptFin>();
        public List<Plate> Plates = new List<Plate>();
        /// <summary>Screen / lattice: cut plates with holes, not a stack of pieces.</summary>
        public bool CutPlates;
        public FacadeType Type;
        public double WallLength, WallHeight, Thickness;
        /// <summary>
        /// Sum of all four generated lists, e.g. 40 pieces plus 12 fins gives 52; CutPlates and the
        /// wall sizes do not change it.
        /// </summary>
        public int Count { get { return Pieces.Count + Fins.Count + Sculpt.Count + Plates.Count; } }
    }
}
