using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitParametricFacade.Core
{
    /// <summary>Native dimensions that place themselves: a string through given references, a
    /// string through everything a drawn line crosses, and smart text, which moves the values
    /// that do not fit their segment clear of the line so that none overlap.</summary>
    public static class DimSmart
    {
        /// <summary>2.5 mm on paper in feet: the text height when the type gives none.</summary>
        private const double TextFt = 2.5 / 304.8;

        /// <summary>A string along ln through refs, in the given type (null for the project
        /// default); null when there are fewer than two references or Revit refuses them.</summary>
        public static Dimension Make(Document doc, View view, Line ln, List<Reference> refs, DimensionType type)
        {
            if (refs == null || refs.Count < 2) return null;
            ReferenceArray ra = new ReferenceArray();
            foreach (Reference r in refs) ra.Append(r);
            try { return type != null ? doc.Create.NewDimension(view, ln, ra, type) : doc.Create.NewDimension(view, ln, ra); }
            catch (Exception ex) { Log.Write("dims: refused: " + ex.Message); return null; }
        }

        /// <summary>
        /// Moves each value wider than its segment off the line, to the first row beside it where
        /// it overlaps no other value: the values that fit stay on the line (row 0), the others go
        /// to rows 1, 2, ... one and a half text heights apart, on the side the text already sits.
        /// </summary>
        public static void TryFix(Dimension dim, View view)
        {
            try
            {
                Line ln = dim.Curve as Line;
                if (ln == null) return;
                XYZ u = ln.Direction.Normalize();
                double scale = 100; try { scale = Math.Max(1, view.Scale); } catch { }
                double h = TextFt;
                BuiltInParameter bip;
                if (dim.DimensionType != null && RevitEnums.TryGet("TEXT_SIZE", out bip))
                {
                    Parameter p = dim.DimensionType.get_Parameter(bip);
                    if (p != null && p.AsDouble() > 0) h = p.AsDouble();
                }
                h *= scale;                                   // paper to model
                // The texts: along the line, their value, their text and a setter for a moved one.
                List<double> at = new List<double>(), len = new List<double>();
                List<string> txt = new List<string>();
                List<XYZ> pos = new List<XYZ>();
                List<Action<XYZ>> move = new List<Action<XYZ>>();
                XYZ o0 = ln.Origin;   // a dimension's line is unbound: it has an origin, no ends
                if (dim.NumberOfSegments > 1)
                    foreach (DimensionSegment seg in dim.Segments)
                    {
                        DimensionSegment s = seg;
                        if (!s.Value.HasValue || s.Origin == null || s.TextPosition == null) continue;
                        at.Add(s.Origin.Subtract(o0).DotProduct(u)); len.Add(s.Value.Value); txt.Add(s.ValueString ?? "");
                        pos.Add(s.TextPosition);
                        move.Add(s.IsTextPositionAdjustable() ? (Action<XYZ>)(q => s.TextPosition = q) : null);
                    }
                else if (dim.Value.HasValue && dim.Origin != null && dim.TextPosition != null)
                {
                    at.Add(dim.Origin.Subtract(o0).DotProduct(u)); len.Add(dim.Value.Value); txt.Add(dim.ValueString ?? "");
                    pos.Add(dim.TextPosition);
                    move.Add(dim.IsTextPositionAdjustable() ? (Action<XYZ>)(q => dim.TextPosition = q) : null);
                }
                // Text about 0.8 of its height per character, with a gap of half a height.
                Func<int, double> width = i => txt[i].Length * 0.8 * h + 0.5 * h;
                // The rows' taken spans along the line; row 0 holds every value that fits.
                List<List<double[]>> rows = new List<List<double[]>> { new List<double[]>() };
                List<int> loose = new List<int>();
                for (int i = 0; i < at.Count; i++)
                {
                    if (width(i) <= len[i] || move[i] == null) rows[0].Add(new[] { at[i] - width(i) / 2, at[i] + width(i) / 2 });
                    else loose.Add(i);
                }
                foreach (int i in loose)
                {
                    double a = at[i] - width(i) / 2, b = at[i] + width(i) / 2;
                    int row = 1;
                    while (true)
                    {
                        if (row == rows.Count) rows.Add(new List<double[]>());
                        if (!rows[row].Exists(sp => sp[0] < b && a < sp[1])) break;
                        row++;
                    }
                    rows[row].Add(new[] { a, b });
                    // The side the text sits on: from the line to its present position.
                    XYZ off = pos[i].Subtract(ln.Project(pos[i]).XYZPoint);
                    XYZ side = off.GetLength() > 1e-9 ? off.Normalize() : view.ViewDirection.CrossProduct(u).Normalize();
                    move[i](pos[i].Add(side.Multiply(row * 1.5 * h)));
                }
            }
            catch (Exception ex) { Log.Write("dims smart text: " + ex.Message); }
        }

        /// <summary>
        /// A string along the line between two points of the view through every wall face,
        /// column, beam, footing and slab edge it crosses square on (door and window openings
        /// come with the walls they cut), and every grid and level it crosses. err says why
        /// there is none.
        /// </summary>
        public static Dimension Through(Document doc, View view, XYZ from, XYZ to, DimensionType type, bool smartText, out string err)
        {
            err = null;
            XYZ n = view.ViewDirection.Normalize();
            // Flattened into the view plane through the first point.
            XYZ d = to.Subtract(from);
            d = d.Subtract(n.Multiply(d.DotProduct(n)));
            double len = d.GetLength();
            if (len < 0.01) { err = "The two points are too close together."; return null; }
            XYZ u = d.Normalize(), across = n.CrossProduct(u).Normalize();
            const double tol = 0.001;
            // Where a plane with normal nf through q meets the line, if it is square to it and
            // inside the drawn length; NaN otherwise.
            Func<XYZ, XYZ, double> Meet = (nf, q) =>
            {
                double c = nf.DotProduct(u);
                if (Math.Abs(c) < 0.995) return double.NaN;
                double t = nf.DotProduct(q.Subtract(from)) / c;
                return t >= -tol && t <= len + tol ? t : double.NaN;
            };
            List<KeyValuePair<double, Reference>> hits = new List<KeyValuePair<double, Reference>>();

            Options opts = new Options { ComputeReferences = true, View = view };
            foreach (string cName in new[] { "OST_Walls", "OST_Columns", "OST_StructuralColumns", "OST_StructuralFraming",
                         "OST_StructuralFoundation", "OST_Floors", "OST_Roofs" })
            {
                BuiltInCategory bic;
                try { bic = RevitEnums.Get<BuiltInCategory>(cName); } catch { continue; }
                foreach (Element e in new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements())
                {
                    GeometryElement g = null;
                    try { g = e.get_Geometry(opts); } catch { }
                    if (g == null) continue;
                    foreach (Solid s in DimViewService.Solids(g))
                        foreach (Face fo in s.Faces)
                        {
                            PlanarFace pf = fo as PlanarFace;
                            if (pf == null || pf.Reference == null) continue;
                            double t = Meet(pf.FaceNormal, pf.Origin);
                            if (double.IsNaN(t)) continue;
                            // The face must reach the line across it, not only its plane.
                            double lo = double.MaxValue, hi = double.MinValue;
                            try
                            {
                                foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
                                    foreach (Curve c in loop)
                                    {
                                        double v = c.GetEndPoint(0).Subtract(from).DotProduct(across);
                                        lo = Math.Min(lo, v); hi = Math.Max(hi, v);
                                    }
                            }
                            catch { continue; }
                            if (lo <= tol && hi >= -tol) hits.Add(new KeyValuePair<double, Reference>(t, pf.Reference));
                        }
                }
            }
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).ToElements())
            {
                Grid gr = e as Grid;
                Line gl = gr != null ? gr.Curve as Line : null;
                if (gl == null || Math.Abs(gl.Direction.Z) > 0.01) continue;
                XYZ a = gl.GetEndPoint(0), b = gl.GetEndPoint(1);
                double t = Meet(gl.Direction.CrossProduct(XYZ.BasisZ).Normalize(), a);
                if (double.IsNaN(t)) continue;
                // In a plan the grid has to reach the line; in a section it stands across it.
                double va = a.Subtract(from).DotProduct(across), vb = b.Subtract(from).DotProduct(across);
                if (Math.Abs(across.Z) < 0.5 && (Math.Min(va, vb) > tol || Math.Max(va, vb) < -tol)) continue;
                hits.Add(new KeyValuePair<double, Reference>(t, new Reference(gr)));
            }
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Level)).ToElements())
            {
                Level lv = e as Level;
                if (lv == null) continue;
                double t = Meet(XYZ.BasisZ, new XYZ(from.X, from.Y, lv.ProjectElevation));
                if (!double.IsNaN(t)) hits.Add(new KeyValuePair<double, Reference>(t, new Reference(lv)));
            }
            hits.Sort((p, q) => p.Key.CompareTo(q.Key));
            // Two references within 1 mm of each other give one witness line.
            List<Reference> refs = new List<Reference>();
            double last = double.NaN;
            foreach (KeyValuePair<double, Reference> hk in hits)
                if (double.IsNaN(last) || hk.Key - last > 1.0 / 304.8) { refs.Add(hk.Value); last = hk.Key; }
            if (refs.Count < 2) { err = "The line crosses fewer than two faces, grids or levels."; return null; }
            Dimension dim = Make(doc, view, Line.CreateBound(from, from.Add(u.Multiply(len))), refs, type);
            if (dim == null) { err = "Revit refused the references along this line."; return null; }
            if (smartText) TryFix(dim, view);
            return dim;
        }
    }
}
