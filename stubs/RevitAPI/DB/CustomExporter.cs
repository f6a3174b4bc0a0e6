// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Walks the elements a view shows and hands their geometry to an export context: Start,
    /// OnViewBegin, then per element OnElementBegin, its instances (OnInstanceBegin/End around
    /// their symbol geometry), and per face OnFaceBegin, OnMaterial, OnPolymesh, OnFaceEnd (a
    /// mesh gives OnMaterial and OnPolymesh), OnElementEnd; then OnViewEnd and Finish.
    /// </summary>
    public partial class CustomExporter : IDisposable
    {
        private readonly Document document;
        private readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document ?? throw new ArgumentNullException("document");
            this.context = context ?? throw new ArgumentNullException("context");
        }

        /// <summary>Whether curves and points are handed over too (there is no callback for them here).</summary>
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;

        public void Export(View view)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (!context.Start()) return;
            try
            {
                if (context.OnViewBegin(new ViewNode(view.Id)) == RenderNodeAction.Proceed)
                {
                    var options = new Options { View = view };
                    foreach (Element e in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
                    {
                        if (context.IsCanceled()) break;
                        GeometryElement ge;
                        try { ge = e.get_Geometry(options); }
                        catch { if (ShouldStopOnError) throw; continue; }
                        if (ge == null) continue;
                        if (context.OnElementBegin(e.Id) == RenderNodeAction.Skip) continue;
                        Walk(ge);
                        context.OnElementEnd(e.Id);
                    }
                }
                context.OnViewEnd(view.Id);
            }
            finally { context.Finish(); }
        }

        /// <summary>Geometry in the current instance's coordinates (the context keeps the transforms).</summary>
        private void Walk(GeometryElement ge)
        {
            foreach (GeometryObject o in ge)
            {
                if (o is Solid s)
                {
                    foreach (Face f in s.FaceList)
                    {
                        var node = new FaceNode(f);
                        if (context.OnFaceBegin(node) == RenderNodeAction.Proceed)
                        {
                            context.OnMaterial(Material(f.MaterialElementId));
                            var pts = new List<XYZ>();
                            foreach (Face.Tri t in f.Tris) { pts.Add(t.A); pts.Add(t.B); pts.Add(t.C); }
                            context.OnPolymesh(new PolymeshTopology(pts));
                        }
                        context.OnFaceEnd(node);
                    }
                }
                else if (o is Mesh m)
                {
                    context.OnMaterial(Material(m.MaterialElementId));
                    var pts = new List<XYZ>();
                    for (int i = 0; i < m.NumTriangles; i++) { MeshTriangle t = m.get_Triangle(i); pts.Add(t.get_Vertex(0)); pts.Add(t.get_Vertex(1)); pts.Add(t.get_Vertex(2)); }
                    context.OnPolymesh(new PolymeshTopology(pts));
                }
                else if (o is GeometryInstance gi)
                {
                    var node = new InstanceNode(gi.Transform);
                    if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed) Walk(gi.GetSymbolGeometry());
                    context.OnInstanceEnd(node);
                }
                else if (o is GeometryElement sub) Walk(sub);
            }
        }

        /// <summary>The material's colour and transparency (0 to 1); grey and opaque without one.</summary>
        private MaterialNode Material(ElementId id)
        {
            Material m = document.GetElement(id) as Material;
            return m == null ? new MaterialNode(id, new Color(127, 127, 127), 0)
                : new MaterialNode(id, m.Color, m.Transparency / 100.0);
        }

        public void Dispose() { }
    }
}
