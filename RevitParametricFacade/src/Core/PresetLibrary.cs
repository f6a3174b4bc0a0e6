using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>The facade styles that ship with the add-in, by display name.</summary>
    public static class PresetLibrary
    {
        /// <summary>The engine's built-in wall and face styles (shared, not copied: clone an entry
        /// before changing it).</summary>
        public static Dictionary<string, FacadeParameters> Builtin() { return LayoutEngine.Presets; }
    }
}
