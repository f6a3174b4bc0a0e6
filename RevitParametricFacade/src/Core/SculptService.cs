/*
 * Holds a fin's x position and its z-x profile, plus an extension that turns each array element
 * into an invariant-culture string, so numbers format the same on every locale.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    /// <summary>One fin: its place along x, and its own z-x silhouette.</summary>
    public class SculptFin
    {
        public double Pos;
        public List<Pt2> Profile;
        public SculptFin() { }
    }

    internal static class SculptExt
    {
        public static string[] ConvertAll(this object[] a)
        {
            var r = new string[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = Convert.ToString(a[i], System.Globalization.CultureInfo.InvariantCulture);
            return r;
        }
    }
}
