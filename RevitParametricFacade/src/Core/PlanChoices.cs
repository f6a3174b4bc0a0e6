using System;
using System.Collections.Generic;
using System.Drawing;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// What the Plan to 3D window offers from the project: the level names and the type names of
    /// walls, curtain walls, floors, doors and windows, and the PDF page reader.
    /// </summary>
    public class PlanChoices
    {
        public List<string> Levels = new List<string>();
        public List<string> WallTypes = new List<string>();
        public List<string> CurtainTypes = new List<string>();
        public List<string> FloorTypes = new List<string>();
        public List<string> DoorTypes = new List<string>();
        public List<string> WindowTypes = new List<string>();
        /// <summary>
        /// A PDF file and a page number to the page's picture, or null where none could be read.
        /// Null when the project cannot read PDF pages.
        /// </summary>
        public Func<string, int, Bitmap> RenderPdf;
    }
}
