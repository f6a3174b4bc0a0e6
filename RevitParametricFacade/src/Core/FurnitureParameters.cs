namespace RevitParametricFacade.Core
{
    /// <summary>
    /// How a room is furnished. Plain field bag: a new instance holds the defaults.
    /// </summary>
    public class FurnitureParameters
    {
        public RoomKind Kind = RoomKind.Living;
        /// <summary>Index into FurnitureModel.DensityNames: 0 spacious, 1 normal, 2 as many as fit.</summary>
        public int Density = 1;
        /// <summary>Index into FurnitureModel.PaletteNames.</summary>
        public int Palette = 0;
        /// <summary>The same seed gives the same layout.</summary>
        public int Seed = 1;
        /// <summary>Groups of FurnitureModel.Groups left out, comma separated.</summary>
        public string Skip = "";
        public bool Rug = true;
        public bool Plants = true;
    }
}
