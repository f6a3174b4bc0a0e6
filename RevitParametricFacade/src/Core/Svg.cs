/*
 * Parses an SVG path-data string into polylines, one per sub-path, using a single cursor that all
 * the local reader closures advance. A command letter is read only when present; otherwise the
 * previous command repeats with the next numbers. Cubic and quadratic curves are sampled at evenly
 * spaced parameter steps, and arcs go through Arc, which hands its points back through the same
 * line callback. Z returns the current point to the sub-path start without adding a closing point,
 * and the next drawing command opens a fresh polyline from there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitParametricFacade.Core {

    // <summary>Minimal SVG path parser: M/L/H/V/C/S/Q/T/A/Z, absolute and relative.
    // Produces polylines per sub-path; curves are flattened into a fixed number of steps.</summary>
    public static class Svg {

        /// <summary>
        /// Each C, S, Q or T segment adds curveSteps points, and arcs use twice that as their
        /// density base; empty input yields an empty list.
        /// </summary>
        public static List<List<Pt2>> Parse(string d, int curveSteps) {
            List<List<Pt2>> loops = new List<List<Pt2>>();
            List<Pt2> cur = null;
            // x,y is the current point, mx,my is the sub-path start that Z returns to, and lcx,lcy
            // is the last control point that S and T reflect.
            double x = 0, y = 0, mx = 0, my = 0, lcx = 0, lcy = 0;
            // cmd survives across iterations, so bare numbers repeat it; lastCmd lets S and T
            // check whether the previous segment was a curve of their own kind.
            char cmd = ' ', lastCmd = ' ';
            int n = d.Length, i = 0;

            Func<bool> hasNum = () => {
                while (i < n && (d[i] == ' ' || d[i] == ',' || d[i] == '\n' || d[i] == '\t')) i++;
                return i < n && (char.IsDigit(d[i]) || d[i] == '-' || d[i] == '+' || d[i] == '.');
            };
            // Reads an optional sign, digits, at most one dot before any exponent, and an exponent
            // with its own sign, so compact input such as "0.5.5" reads as 0.5 and then .5. When
            // the cursor is not on a number, double.Parse gets an empty or sign-only span and
            // throws out of Parse.
            Func<double> num = () => {
                while (i < n && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
                int st = i;
                if (i < n && (d[i] == '-' || d[i] == '+')) i++;
                bool dot = false, exp = false;
                while (i < n) {
                    char c = d[i];
                    if (char.IsDigit(c)) i++;
                    else if (c == '.' && !dot && !exp) { dot = true; i++; }
                    else if ((c == 'e' || c == 'E') && !exp) { exp = true; i++; if (i < n && (d[i] == '-' || d[i] == '+')) i++; }
                    else break;
                }
                return double.Parse(d.Substring(st, i - st), CultureInfo.InvariantCulture);
            };
            // Reads exactly one character, so run-together flags such as "11" become two flags;
            // '1' is true and any other character is false.
            Func<bool> flag = () => {
                while (i < n && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
                bool b = d[i] == '1';
                i++;
                return b;
            };
            // Opens a polyline seeded with the current point when none is open, which covers
            // drawing after Z or without a leading M.
            Action<double, double> line = (nx, ny) => {
                if (cur == null) { cur = new List<Pt2> { new Pt2(x, y) }; loops.Add(cur); }
                cur.Add(new Pt2(nx, ny));
                x = nx; y = ny;
            };

            while (i < n) {
                while (i < n && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
                if (i >= n) break;
                // e and E are never command letters; any other position keeps the previous command
                // (implicit repetition).
                if (char.IsLetter(d[i]) && d[i] != 'e' && d[i] != 'E') { cmd = d[i]; i++; }
                bool rel = char.IsLower(cmd);
                // The offset is captured before any argument is read, so every point of a relative
                // segment, control points included, is relative to the point where the segment
                // starts.
                double ox = rel ? x : 0, oy = rel ? y : 0;
                switch (char.ToUpperInvariant(cmd)) {
                    case 'M': {
                        x = num() + ox; y = num() + oy; mx = x; my = y;
                        cur = new List<Pt2> { new Pt2(x, y) }; loops.Add(cur);
                        // Further coordinate pairs after a moveto are linetos in the same case, so
                        // "M10 10 20 20" draws a line to (20,20).
                        cmd = rel ? 'l' : 'L';
                        lcx = x; lcy = y;
                        break;
                    }
                    case 'L': { double nx = num() + ox, ny = num() + oy; line(nx, ny); lcx = x; lcy = y; break; }
                    case 'H': { double nx = num() + ox; line(nx, y); lcx = x; lcy = y; break; }
                    case 'V': { double ny = num() + oy; line(x, ny); lcx = x; lcy = y; break; }
                    case 'C':
                    case 'S': {
                        double cx1, cy1;
                        // S reflects the previous second control point through the current point
                        // only when the previous command was C or S; otherwise the first control
                        // point is the current point. Example: current point (10,0) and last
                        // control (8,2) give (12,-2).
                        if (char.ToUpperInvariant(cmd) == 'C') { cx1 = num() + ox; cy1 = num() + oy; }
                        else { bool smooth = "CcSs".IndexOf(lastCmd) >= 0; cx1 = smooth ? 2 * x - lcx : x; cy1 = smooth ? 2 * y - lcy : y; }
                        double cx2 = num() + ox, cy2 = num() + oy, ex = num() + ox, ey = num() + oy;
                        // The start is saved because line moves x,y while sampling, and the Bézier
                        // formula needs a fixed start.
                        double sx = x, sy = y;
                        // Sampling starts at k=1 because the start is already in the polyline, and
                        // k=curveSteps gives t=1, which lands on the endpoint.
                        for (int k = 1; k <= curveSteps; k++) {
                            double t = (double)k / curveSteps, u = 1 - t;
                            line(u * u * u * sx + 3 * u * u * t * cx1 + 3 * u * t * t * cx2 + t * t * t * ex,
                                 u * u * u * sy + 3 * u * u * t * cy1 + 3 * u * t * t * cy2 + t * t * t * ey);
                        }
                        // The absolute second control point is stored for a following S.
                        lcx = cx2; lcy = cy2;
                        break;
                    }
                    case 'Q':
                    case 'T': {
                        double qx, qy;
                        // T mirrors S, reflecting only after Q or T.
                        if (char.ToUpperInvariant(cmd) == 'Q') { qx = num() + ox; qy = num() + oy; }
                        else { bool smooth = "QqTt".IndexOf(lastCmd) >= 0; qx = smooth ? 2 * x - lcx : x; qy = smooth ? 2 * y - lcy : y; }
                        double ex = num() + ox, ey = num() + oy, sx = x, sy = y;
                        for (int k = 1; k <= curveSteps; k++) {
                            double t = (double)k / curveSteps, u = 1 - t;
                            line(u * u * sx + 2 * u * t * qx + t * t * ex, u * u * sy + 2 * u * t * qy + t * t * ey);
                        }
                        // The control point is stored even when it was reflected, so a chain of T
                        // segments keeps reflecting.
                        lcx = qx; lcy = qy;
                        break;
                    }
                    case 'A': {
                        // Radii are made non-negative and the rotation is converted from degrees
                        // to radians.
                        double rx = Math.Abs(num()), ry = Math.Abs(num()), phi = num() * Math.PI / 180;
                        bool large = flag(), sweep = flag();
                        double ex = num() + ox, ey = num() + oy;
                        Arc(x, y, rx, ry, phi, large, sweep, ex, ey, curveSteps * 2, line);
                        // The current point is set to the parsed endpoint, not to the last sampled
                        // ellipse point.
                        x = ex; y = ey; lcx = x; lcy = y;
                        break;
                    }
                    case 'Z':
                        // The return to the start happens only while a sub-path is open.
                        if (cur != null && cur.Count > 0) { x = mx; y = my; }
                        cur = null; lcx = x; lcy = y;
                        break;
                    // Unknown letters, and input before any command, skip one character per pass
                    // until a recognised command letter appears.
                    default: i++; break;        // skip unknown byte
                }
                lastCmd = cmd;
                // Z consumes no arguments, so a stray character that is not a command letter is
                // dropped here; otherwise the loop would re-read it forever.
                if (char.ToUpperInvariant(cmd) == 'Z' && i < n && (!char.IsLetter(d[i]) || d[i] == 'e' || d[i] == 'E')) i++;
            }
            // A lone moveto still leaves a one-point polyline in the result.
            return loops;
        }

        // Endpoint-centre conversion (SVG arc spec F.6.5)
        static void Arc(double x1, double y1, double rx, double ry, double phi, bool large, bool sweep,
                        double x2, double y2, int steps, Action<double, double> line) {
            // Zero radii turn the arc into a straight segment.
            if (rx < 1e-9 || ry < 1e-9) { line(x2, y2); return; }
            double cosP = Math.Cos(phi), sinP = Math.Sin(phi);
            double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
            // Half the chord, rotated by -phi, is the start point in the ellipse's own frame.
            double x1p = cosP * dx + sinP * dy, y1p = -sinP * dx + cosP * dy;
            double lam = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
            // Radii too small to reach both endpoints are scaled up evenly. Example: endpoints 4
            // apart horizontally with rx=ry=1 give lam=4, so the radii become 2, and num below
            // becomes 0, which puts the centre at the chord midpoint.
            if (lam > 1) { double s = Math.Sqrt(lam); rx *= s; ry *= s; }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // The clamps absorb a slightly negative numerator after scaling and a zero
            // denominator; large==sweep picks the negative root, choosing which of the two
            // candidate centres is used.
            double coef = Math.Sqrt(Math.Max(0, num / Math.Max(1e-12, den))) * (large == sweep ? -1 : 1);
            double cxp = coef * rx * y1p / ry, cyp = -coef * ry * x1p / rx;
            double ccx = cosP * cxp - sinP * cyp + (x1 + x2) / 2;
            double ccy = sinP * cxp + cosP * cyp + (y1 + y2) / 2;
            Func<double, double, double, double, double> ang = (ux, uy, vx, vy) =>
                Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            double theta = ang(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double dtheta = ang((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // The sweep is forced negative when sweep is false and positive when it is true, as
            // the flag requires.
            if (!sweep && dtheta > 0) dtheta -= 2 * Math.PI; else if (sweep && dtheta < 0) dtheta += 2 * Math.PI;
            // About steps/2 segments per quarter turn, never fewer than 2. Example: steps 16 gives
            // 8 for a quarter arc and 16 for a half.
            int seg = Math.Max(2, (int)Math.Ceiling(Math.Abs(dtheta) / (Math.PI / 2) * steps / 2));
            for (int k = 1; k <= seg; k++) {
                double t = theta + dtheta * k / seg;
                double ex = rx * Math.Cos(t), ey = ry * Math.Sin(t);
                line(cosP * ex - sinP * ey + ccx, sinP * ex + cosP * ey + ccy);
            }
        }
    }
}
