using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>
    /// An object as the photo reader draws it: a name, parts (primitives in metres, z up, origin
    /// at the footprint centre on the floor) and a suggested material for each material slot.
    /// </summary>
    public class ModelSpec
    {
        public string Name = "Model";
        public List<PartSpec> Parts = new List<PartSpec>();
        /// <summary>
        /// Slot label (a part's Material) to the suggested material name.
        /// </summary>
        public Dictionary<string, string> MaterialHints = new Dictionary<string, string>();

        /// <summary>
        /// Sides of a round part's circle in Faces.
        /// </summary>
        private const int Sides = 16;

        /// <summary>
        /// Reads the create_object answer: name, parts and materials. A missing object gives an
        /// empty spec; a part field that is missing keeps PartSpec's default.
        /// </summary>
        public static ModelSpec FromJson(Dictionary<string, object> d)
        {
            var m = new ModelSpec();
            if (d == null) return m;
            m.Name = MiniJson.Str(d, "name", m.Name);
            List<object> parts = MiniJson.List(d, "parts");
            if (parts != null)
                foreach (object o in parts)
                {
                    var pd = o as Dictionary<string, object>;
                    if (pd == null) continue;
                    var p = new PartSpec();
                    p.Type = MiniJson.Str(pd, "type", p.Type).ToLowerInvariant();
                    p.Name = MiniJson.Str(pd, "name", p.Name);
                    p.Material = MiniJson.Str(pd, "material", p.Material);
                    p.X = MiniJson.Num(pd, "x", p.X); p.Y = MiniJson.Num(pd, "y", p.Y); p.Z = MiniJson.Num(pd, "z", p.Z);
                    p.W = MiniJson.Num(pd, "width", p.W); p.D = MiniJson.Num(pd, "depth", p.D); p.H = MiniJson.Num(pd, "height", p.H);
                    p.Radius = MiniJson.Num(pd, "radius", p.Radius);
                    p.Radius2 = MiniJson.Num(pd, "radius_top", p.Radius2);
                    p.RotationZ = MiniJson.Num(pd, "rotation_z", p.RotationZ);
                    p.RotationX = MiniJson.Num(pd, "rotation_x", p.RotationX);
                    p.Axis = MiniJson.Str(pd, "axis", p.Axis).ToLowerInvariant();
                    p.Plane = MiniJson.Str(pd, "plane", p.Plane).ToLowerInvariant();
                    List<object> prof = MiniJson.List(pd, "profile");
                    if (prof != null)
                    {
                        p.Profile = new List<double[]>();
                        foreach (object q in prof)
                        {
                            // A point is an [a, b] pair of numbers; anything else is left out.
                            var ab = q as List<object>;
                            if (ab != null && ab.Count >= 2 && ab[0] is double && ab[1] is double)
                                p.Profile.Add(new[] { (double)ab[0], (double)ab[1] });
                        }
                    }
                    m.Parts.Add(p);
                }
            var mats = d.ContainsKey("materials") ? d["materials"] as Dictionary<string, object> : null;
            if (mats != null)
                foreach (KeyValuePair<string, object> kv in mats)
                {
                    string v = MiniJson.Str(mats, kv.Key, null);
                    if (!string.IsNullOrEmpty(v)) m.MaterialHints[kv.Key] = v;
                }
            return m;
        }

        /// <summary>
        /// The part's own axes: x and y turned by RotationX about x, then all three by RotationZ
        /// about z (degrees).
        /// </summary>
        public static void Axes(PartSpec p, out P3 ex, out P3 ey, out P3 ez)
        {
            double z = p.RotationZ * Math.PI / 180, x = p.RotationX * Math.PI / 180;
            double cz = Math.Cos(z), sz = Math.Sin(z), cx = Math.Cos(x), sx = Math.Sin(x);
            ex = new P3(cz, sz, 0);
            ey = new P3(-sz * cx, cz * cx, sx);
            ez = new P3(sz * sx, -cz * sx, cx);
        }

        /// <summary>
        /// The part's surface as polygons in metres, the same shape ObjectService.Part builds: a
        /// box centred on its point, a cylinder or cone from its base along its axis, a sphere,
        /// or an extrusion of its profile. An extrusion with fewer than 3 profile points has none.
        /// </summary>
        public static List<List<P3>> Faces(PartSpec p)
        {
            var faces = new List<List<P3>>();
            var org = new P3(p.X, p.Y, p.Z);
            P3 xd, yd, nd; Axes(p, out xd, out yd, out nd);
            if (p.Type == "cylinder" || p.Type == "cone")
            {
                P3 along = p.Axis == "x" ? xd : p.Axis == "y" ? yd : nd;
                P3 side = p.Axis == "x" || p.Axis == "y" ? nd : xd;
                P3 rd = Cross(along, side).Unit;
                double r1 = Math.Max(0.002, p.Radius), hh = Math.Max(0.005, p.H);
                double r2 = p.Type == "cone" ? Math.Max(0, p.Radius2) : r1;
                if (r2 < 0.002) r2 = 0;
                var lo = new List<P3>(); var hi = new List<P3>();
                P3 top = org + along * hh;
                for (int i = 0; i < Sides; i++)
                {
                    double t = 2 * Math.PI * i / Sides;
                    P3 dir = side * Math.Cos(t) + rd * Math.Sin(t);
                    lo.Add(org + dir * r1); hi.Add(top + dir * r2);
                }
                for (int i = 0; i < Sides; i++)
                {
                    int j = (i + 1) % Sides;
                    if (r2 > 0) faces.Add(new List<P3> { lo[i], lo[j], hi[j], hi[i] });
                    else faces.Add(new List<P3> { lo[i], lo[j], top });
                }
                faces.Add(lo);
                if (r2 > 0) faces.Add(hi);
                return faces;
            }
            if (p.Type == "sphere")
            {
                double rs = Math.Max(0.005, p.Radius);
                int rings = Sides / 2;
                Func<int, int, P3> at = delegate (int i, int k)
                {
                    double v = Math.PI * i / rings - Math.PI / 2, u = 2 * Math.PI * k / Sides;
                    return org + (xd * (Math.Cos(v) * Math.Cos(u)) + yd * (Math.Cos(v) * Math.Sin(u)) + nd * Math.Sin(v)) * rs;
                };
                for (int i = 0; i < rings; i++)
                    for (int k = 0; k < Sides; k++)
                    {
                        int k2 = (k + 1) % Sides;
                        if (i == 0) faces.Add(new List<P3> { at(0, k), at(1, k2), at(1, k) });
                        else if (i == rings - 1) faces.Add(new List<P3> { at(i, k), at(i, k2), at(rings, k) });
                        else faces.Add(new List<P3> { at(i, k), at(i, k2), at(i + 1, k2), at(i + 1, k) });
                    }
                return faces;
            }
            if (p.Type == "extrusion")
            {
                if (p.Profile == null || p.Profile.Count < 3) return faces;
                var baseRing = new List<P3>();
                P3 dir;
                if (p.Plane == "xz")
                {
                    foreach (double[] q in p.Profile) baseRing.Add(org + xd * q[0] + nd * q[1] - yd * (p.D / 2));
                    dir = yd * Math.Max(0.005, p.D);
                }
                else if (p.Plane == "yz")
                {
                    foreach (double[] q in p.Profile) baseRing.Add(org + yd * q[0] + nd * q[1] - xd * (p.W / 2));
                    dir = xd * Math.Max(0.005, p.W);
                }
                else
                {
                    foreach (double[] q in p.Profile) baseRing.Add(org + xd * q[0] + yd * q[1]);
                    dir = nd * Math.Max(0.005, p.H);
                }
                Prism(faces, baseRing, dir);
                return faces;
            }
            // a box centred on the part's point
            double hw = Math.Max(0.002, p.W) / 2, hd = Math.Max(0.002, p.D) / 2, H = Math.Max(0.002, p.H);
            P3 bottom = org + nd * (-H / 2);
            Prism(faces, new List<P3>
            {
                bottom + xd * -hw + yd * -hd, bottom + xd * hw + yd * -hd,
                bottom + xd * hw + yd * hd, bottom + xd * -hw + yd * hd
            }, nd * H);
            return faces;
        }

        /// <summary>
        /// The ring, the ring moved by dir and the side quads between them.
        /// </summary>
        private static void Prism(List<List<P3>> faces, List<P3> ring, P3 dir)
        {
            var top = new List<P3>();
            foreach (P3 q in ring) top.Add(q + dir);
            faces.Add(ring);
            faces.Add(top);
            for (int i = 0; i < ring.Count; i++)
            {
                int j = (i + 1) % ring.Count;
                faces.Add(new List<P3> { ring[i], ring[j], top[j], top[i] });
            }
        }

        private static P3 Cross(P3 a, P3 b)
        {
            return new P3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }
}
