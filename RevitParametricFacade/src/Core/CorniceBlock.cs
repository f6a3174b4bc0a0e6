/*
 * Holds one cornice block's depths, heights and width, an optional outline and spacing, and a
 * catalog index stored plus one.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    public struct CorniceBlock
    {
        public double D0, D1, H0, H1, Width;
        public List<Pt2> Shape;
        public double Spacing;
        public int CatalogPlus1; // 0 = no catalog profile
        public double CH;
        /// <summary>
        /// Shape starts null, and Spacing, CatalogPlus1 and CH start at zero.
        /// </summary>
        public CorniceBlock(double d0, double d1, double h0, double h1, double w) { D0 = d0; D1 = d1; H0 = h0; H1 = h1; Width = w; Shape = null; Spacing = 0; CatalogPlus1 = 0; CH = 0; }
    }
}
