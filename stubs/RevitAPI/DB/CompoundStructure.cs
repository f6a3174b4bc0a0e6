// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The layers of a wall, floor or roof type, exterior first; the core lies between the shell layers.</summary>
    public partial class CompoundStructure
    {
        readonly List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        int exteriorShell, interiorShell;

        CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            foreach (CompoundStructureLayer l in layers) this.layers.Add(new CompoundStructureLayer(l.Width, l.Function, l.MaterialId));
        }

        internal CompoundStructure Copy()
        {
            return new CompoundStructure(layers) { exteriorShell = exteriorShell, interiorShell = interiorShell };
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            if (layers == null || layers.Count == 0) throw new ArgumentException("At least one layer is needed.", "layers");
            return new CompoundStructure(layers);
        }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            return new CompoundStructure(new[] { new CompoundStructureLayer(width, layerFunction, materialId) });
        }

        public int LayerCount { get { return layers.Count; } }
        /// <summary>
        /// This stub always gives -1, meaning no variable layer, because it keeps no variable layer
        /// at all; Revit gives the index of the variable-thickness layer once one has been set.
        /// </summary>
        public int VariableLayerIndex { get { return -1; } }

        public IList<CompoundStructureLayer> GetLayers() { return Copy().layers; }
        public double GetWidth() { double w = 0; foreach (CompoundStructureLayer l in layers) w += l.Width; return w; }
        public double GetLayerWidth(int layerIdx) { return layers[layerIdx].Width; }
        public void SetLayerWidth(int layerIdx, double width) { layers[layerIdx].Width = width; }
        public void SetMaterialId(int layerIdx, ElementId materialId) { layers[layerIdx].MaterialId = materialId; }

        public int GetFirstCoreLayerIndex() { return exteriorShell; }
        public int GetLastCoreLayerIndex() { return layers.Count - 1 - interiorShell; }

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            if (numLayers < 0 || numLayers > layers.Count) throw new ArgumentOutOfRangeException("numLayers");
            if (shellLayerType == ShellLayerType.Exterior) exteriorShell = numLayers; else interiorShell = numLayers;
        }
    }
}
