using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>A procedural motif for the Space Frame: the edges of a cell of period
    /// (PW, PH), as super-lattice coordinates ((i0,j0) → (i1,j1)).</summary>
    public class SfMotif
    {
        public string Group;
        public string Name;
        /// <summary>
        /// The period is in cells. The default 1×1 repeats the template every cell.
        /// </summary>
        public int PW = 1, PH = 1;
        /// <summary>The edge template — see SpaceFrameBuilder.I/J/O.</summary>
        public List<int[]> E = new List<int[]>();
        public Func<int, int, int, int, System.Random, bool> Rule;
        public bool Random;
        public double Jitter;
        /// <summary>Connected motifs: joints are vertices of the polygon and bars its sides.</summary>
        public bool Planar = true;
        /// <summary>Trim the lacework to the footprint boundary — off for the Cellular motif,
        /// which by design runs past its strips to the wall's extremities.</summary>
        public bool Outline = true;
        /// <summary>Motifs that own the pattern — the organic openings of Cellular, the printed
        /// texture of Gyroid — build their own graph and come straight out of the graph compiler.</summary>
        public Func<SpaceFrameParameters, int, int, SpaceFrameGraph> Custom;
        /// <summary>A one-line procedural-logic note, shown when the motif is picked.</summary>
        public string Note;

        /// <summary>
        /// Returns the motif itself so that edges can be chained. Each entry is stored as {i0, j0,
        /// i1, j1}.
        /// </summary>
        public SfMotif Add(int i0, int j0, int i1, int j1) { E.Add(new[] { i0, j0, i1, j1 }); return this; }
        /// <summary>
        /// This gives the "Group · Name" label.
        /// </summary>
        public override string ToString() { return Group + " · " + Name; }
    }
}
