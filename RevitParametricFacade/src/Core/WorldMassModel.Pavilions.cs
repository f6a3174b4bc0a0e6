/*
 * Builds four organic pavilion massings: a radial petal hall, a zigzag ribbon, a layered cluster
 * and an onion petal field. Each builder reads up to eight option values through Opt, scales
 * lengths by Sz and heights by Hz, and appends OrgLoft bodies to c.M.Lofts. Each builder gives its
 * bodies Stage numbers counting up from 1 and finishes by writing c.M.StageNames with "SITE"
 * first, so a loft's Stage indexes its name. ZigzagRibbon takes its centerline from Zigzag, and
 * LayeredCluster builds its outlines from SuperR.
 */
using System;
using System.Collections.Generic;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        // Radial petal hall as continuous loft bodies: hollow south petals and
        // a north half mirrored across the east-west axis, each with an inner ring,
        // plus an optional glass spine and funnel in the gap between the halves.
        private static void RadialPetalHall(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double sz = c.Sz, hz = c.Hz;
            double petalLength = Opt(p, s, 0) * sz;
            double width = Opt(p, s, 1) * sz;
            double height = Opt(p, s, 2) * hz;
            // Options 3 and 4 are percentages and become fractions; for example 40 becomes 0.4.
            double inset = Opt(p, s, 3) / 100.0, extend = Opt(p, s, 4) / 100.0;
            double gap = Opt(p, s, 5) * sz;
            double lean = Opt(p, s, 6) * Math.PI / 180.0, pinch = Opt(p, s, 7) / 100.0;
            int count = Math.Max(2, CountOpt(p, s));
            // Odd counts put the extra petal on the south side; count 5 gives three south petals
            // and two north petals.
            int south = (count + 1) / 2; int n = c.N(32);
            double half = petalLength / 2, minor = width / 2;
            List<double[]> pet = new List<double[]>();
            for (int side = 0; side < 2; side++)
            {
                int countside = side == 0 ? south : count - south;
                if (countside == 0) continue;
                // The north half uses axis -1 and a base angle of π, so its petals point the
                // opposite way and mirror the south fan across the gap.
                double axis = side == 0 ? 1 : -1, center = side == 0 ? 0 : Math.PI;
                for (int k = 0; k < countside; k++)
                {
                    // f spreads the petals of one side evenly from -0.5 to 0.5, and a lone petal
                    // gets 0. For three petals and a lean of 30°, rot is -15°, 0 and +15°.
                    double f = countside == 1 ? 0 : (double)k / (countside - 1) - 0.5;
                    double rot = center + axis * f * lean;
                    // Outer petals are also slid sideways along Y. With width 20 and three petals,
                    // the petal at f=0.5 moves 0.5·20·0.32·2 = 6.4.
                    double sweep = f * width * 0.32 * Math.Max(1, countside - 1);
                    double off = axis * gap / 2.0;
                    // Each entry holds the petal center x, the center y and the rotation. The
                    // center sits 0.55·petalLength along rot from the half-gap offset.
                    pet.Add(new double[] { off + Math.Cos(rot) * petalLength * 0.55,
                                           sweep + Math.Sin(rot) * petalLength*0.55,rot });
                }
            }
            // Petal stages start at 1 so that petal k lines up with the name "PETAL k".
            int stage = 1;
            foreach (double[] d in pet)
            {
                double cx=d[0],cy=d[1],rot=d[2],cph=Math.Cos(rot),sph=Math.Sin(rot);
                // pt turns a local polar point (angle, radius, z) into world coordinates by
                // rotating it by the petal's rot and moving it to the petal center.
                Func<double,double,double,P3> pt=(a,r,z)=>{double ux=Math.Cos(a)*r,uy=Math.Sin(a)*r;return V(cx+ux*cph-uy*sph,cy+ux*sph+uy*cph,z);};
                // Ellipse radius in polar form, A·B/√((B·cos a)²+(A·sin a)²). At a=0 it is half.
                // At a=π the back is stretched to 1.1·half and its minor axis is cut by up to 62%
                // of pinch.
                Func<double,double> outerR=a=>{double ca=Math.Cos(a),sa=Math.Sin(a),nar=Math.Max(0,-ca),A=ca>=0?half:half*1.1,B=minor*(1-pinch*.62*Math.Pow(nar,1.3));return A*B/Math.Sqrt(B*ca*(B*ca)+A*sa*(A*sa));};
                // The inner opening is the outer ellipse scaled by 0.95·inset. rim, the larger of
                // 3 and 12% of minor, keeps the bound below outerR; an axis of 0.01 or less gives
                // 0 before Cl.
                Func<double,double> inR=a=>{double ca=Math.Cos(a),sa=Math.Sin(a),asx=half*.95*inset,bs=minor*.95*inset,rim=Math.Max(3,minor*.12);return Cl(asx>.01&&bs>.01? asx*bs/Math.Sqrt(bs*ca*(bs*ca)+asx*sa*(asx*sa)):0,1.5,outerR(a)-rim);};
                OrgLoft lo=new OrgLoft{Mat=0,Stage=stage,Wrap=true};
                List<List<P3>> inner=new List<List<P3>>();
                for(int k=0;k<n;k++){double a=2*Math.PI*k/n,out_=outerR(a),in_=inR(a);
                    // crest is 1 toward the petal tip (a=0) and 0 at the back. h runs from
                    // 0.22·height at the back to the full height at the tip, and extend lowers
                    // baseZ most at the tip.
                    double crest=Math.Pow((1.0+Math.Cos(a))/2.0,1.2),h=height*(.22+.78*crest),baseZ=h*(.86-.32*extend*crest);
                    // The porch ends at least 2 units outside the inner radius and never beyond
                    // the point where the bowl would rise more steeply than h·0.55.
                    double leftRise=Math.Max(in_+2,out_-Math.Min(out_-in_-2,h*.55));
                    List<P3> porch=new List<P3>{pt(a,in_,0),pt(a,leftRise,0)};
                    List<P3> bowl=new List<P3>{pt(a,leftRise,0),pt(a,leftRise+(out_-leftRise)*.72,h*.38),pt(a,out_,h)};
                    List<P3> curve=new List<P3>();
                    // The roof runs in seven points from the outer top (u=0, at h) inward to the
                    // inner radius at baseZ. runW swells the first 35% by up to 14%·extend before
                    // Smooth01 eases it down.
                    for(int t=0;t<=6;t++){double u=t/6.0,r=out_+(in_-out_)*u,runW=1.0+.14*extend*crest*Math.Sin(Math.PI*Math.Min(1,u/.35)),rb=h*runW+(baseZ-h)*Smooth01(u);curve.Add(pt(a,r,t==0?h:rb));}
                    List<P3> spine=new List<P3>{pt(a,in_,baseZ),pt(a,in_,0)};
                    // Each angle becomes one section made of four runs, and the roof curve is kept
                    // in inner for the skin lines.
                    lo.Secs.Add(Runs(porch,false,bowl,true,curve,true,spine,false));inner.Add(curve);}
                c.M.Lofts.Add(lo);
                List<List<P3>> sk=new List<List<P3>>();
                // Two rings sit 0.4 outside the inner opening, at z=0 and at 0.12·height, and form
                // the inner ring loft.
                for(int r=0;r<2;r++){List<P3> seg=new List<P3>();for(int k=0;k<n;k++){double a=2*Math.PI*k/n;seg.Add(pt(a,inR(a)+.4,r==0?0:height*.12));}sk.Add(seg);}
                c.M.Lofts.Add(RingLoft(sk,1,stage));
                // Skin lines follow roof points 1–5 around the petal. k%n repeats the first
                // section so each line closes, and the 0.08 lift keeps the lines above the
                // surface.
                if(p.OSkin){foreach(int t in new[]{1,2,3,4,5}){List<P3> sec=new List<P3>();for(int k=0;k<=n;k++){P3 v=inner[k%n][t];sec.Add(V(v.X,v.Y,v.Z+.08));}Polyline(c.M,sec,V(cx,cy,-height));}}
                stage++;
            }
            // The spine is an arch of half-width gap/2 and height 0.45·height spanning the petals'
            // full Y extent plus minor. The funnel rings widen quadratically from dx to lx, then
            // close over three more rings. Both use the stage left after the petal loop,
            // pet.Count+1.
            if(p.OBase&&gap>1){double ys=double.MaxValue,ye=double.MinValue;foreach(double[] d in pet){ys=Math.Min(ys,d[1]-minor);ye=Math.Max(ye,d[1]+minor);}double gh=height*.45;OrgLoft gl=new OrgLoft{Mat=1,Stage=stage};for(int i=0;i<=8;i++){double t=i/8.0,y=ys+(ye-ys)*t;List<P3> sec=new List<P3>();for(int j=0;j<=10;j++){double a=Math.PI*j/10;sec.Add(V(Math.Cos(a)*gap/2,y,Math.Pow(Math.Sin(a),.6)*gh));}gl.Secs.Add(Runs(sec,true,new List<P3>{sec[sec.Count-1],sec[0]},false));}c.M.Lofts.Add(gl);double dx=Math.Max(2,gap*.45),lx=gap*1.1+5*sz,tph=height*.62,base_=ys-lx*.35;List<List<P3>> dome=new List<List<P3>>();for(int i=0;i<=6;i++){double u=i/6.0;dome.Add(Circle(0,base_,tph*u,dx+(lx-dx)*u*u,36));}for(int j=1;j<=3;j++){double t=j/3.0;dome.Add(Circle(0,base_,tph+lx*.22*Math.Sin(t*Math.PI/2),Math.Max(.3,lx*Math.Cos(t*Math.PI/2*.97)),36));}c.M.Lofts.Add(RingLoft(dome,1,stage));}
            // The last name is added whether or not the spine was built.
            List<string> names=new List<string>{"SITE"};for(int k=0;k<pet.Count;k++)names.Add("PETAL "+(k+1));names.Add("GLASS SPINE AND FUNNEL");c.M.StageNames=names.ToArray();
        }

        // zigzag path: polyline vertices with quadratic fillets at the turns
        private static List<P3> Zigzag(int legs,double leg,double bend,double round,int n){
            // For example, a bend of 90° gives a = 45°, so the legs alternate between +45° and
            // -45°.
            double a=(Math.PI-bend)/2; // absolute turn per vertex (interior 2a)
            List<P3> raw=new List<P3>{V(0,0,0)};
            // Each leg starts at the previous endpoint, and the direction flips sign every leg,
            // which makes the zigzag.
            for(int k=0;k<legs;k++){double dir=(k%2==0?1.0:-1.0)*a;var p=raw[raw.Count-1];raw.Add(V(p.X+Math.Cos(dir)*leg,p.Y+Math.Sin(dir)*leg,0));}
            // fillet radius limited by the leg length
            double interior=2*a,dist=Math.Min(round,leg*0.45/Math.Max(0.05,Math.Tan(interior/2)))*Math.Tan(interior/2);
            List<P3> bp=new List<P3>{raw[0]};
            // Each interior vertex is replaced by a quadratic Bézier from a1 to a2 with the vertex
            // as control point, sampled at 15 inner points. All corners use the same dist.
            for(int k=1;k<raw.Count-1;k++){P3 pv=raw[k-1],c=raw[k],nx=raw[k+1];P3 d1=(c-pv).Unit,d2=(nx-c).Unit;P3 a1=c-d1*dist,a2=c+d2*dist;bp.Add(a1);for(int j=1;j<16;j++){double u=j/16.0;bp.Add(a1*((1-u)*(1-u))+c*(2*u*(1-u))+a2*(u*u));}bp.Add(a2);}
            bp.Add(raw[raw.Count-1]);
            // The centroid comes from the raw corner vertices, not the fillet points, and the
            // whole path is shifted so that centroid lands at the origin.
            double cx=0,cy=0;foreach(var v in raw){cx+=v.X;cy+=v.Y;}cx/=raw.Count;cy/=raw.Count;
            for(int i=0;i<bp.Count;i++)bp[i]=V(bp[i].X-cx,bp[i].Y-cy,0);
            List<P3> all=new List<P3>();
            // Every segment is split into 8 pieces before Resample, so long legs are not
            // under-sampled.
            for(int i=0;i+1<bp.Count;i++)for(int j=0;j<8;j++)all.Add(bp[i]+(bp[i+1]-bp[i])*(j/8.0));
            all.Add(bp[bp.Count-1]);
            return Resample(all,n);
        }

        // layered zigzag ribbon: height ramps along the path, layers separated by a gap,
        // an optional base band and vertical posts along the outer edge
        private static void ZigzagRibbon(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double sz = c.Sz, hz = c.Hz;
            double leg = Opt(p, s, 0) * sz;
            double turn = Opt(p, s, 1) * Math.PI / 180.0;
            double flight = Opt(p, s, 2) * sz;
            double height = Opt(p, s, 3) * hz;
            int layers = (int)Math.Round(Opt(p, s, 4));
            double gap = Opt(p, s, 5) * sz;
            double round = Opt(p, s, 6) * sz;
            double rise = Opt(p, s, 7) / 100.0;
            int legs = Math.Max(2, CountOpt(p, s));
            // The ribbon is never wider than half a leg. Gap is then capped so the stacked offsets
            // fit, for example flight 10 with 3 layers allows a gap of at most 3.
            flight = Math.Min(flight, leg * 0.5);
            gap = Math.Min(gap, flight * 0.6 / Math.Max(1, layers - 1));
            // The fillet radius is at least 0.75·flight, so the ribbon can bend around turns. The
            // sample count grows with the number of legs.
            List<P3> path = Zigzag(legs, leg, turn, Math.Max(round, flight * 0.75), c.N(24) * legs);
            int pv = path.Count;
            double thick = height / layers;
            // scale is the slot left between stacked layers; it is at most 22% of a layer's
            // thickness.
            double scale = Math.Min(0.9 * hz, thick * 0.22);

            // Height ramps along the path. With rise 0.4, sp=0 gives 0.8·height and sp=1 gives
            // 1.2·height, with a floor of 0.4·height.
            Func<double, double> heightOf = sp => height * Math.Max(0.4, 1.0 - rise * 0.5 + rise * sp);
            // v is 0 at both path ends and 1 at the middle. widthOf rises from 0.3 as v/0.12
            // grows, which narrows the ribbon only near its ends.
            Func<double, double> widthOf = sp =>
            { double v = 1 - 2 * Math.Abs(sp - 0.5); return 0.3 + 0.7 * Math.Sqrt(Smooth01(v / 0.12)); };

            for (int i = 0; i < layers; i++)
            {
                OrgLoft lo = new OrgLoft { Mat = 0, Stage = 1 + i };
                for (int k = 0; k < pv; k++)
                {
                    double dp = k / (double)(pv - 1);
                    double sideX, sideY; SideOf(path, k, out sideX, out sideY);
                    double hp = heightOf(dp) / height, wp = widthOf(dp);
                    // Each higher layer moves its inner edge outward by gap while the outer edge
                    // stays at flight/2. With flight 10, gap 2 and i=1: mid=-3, rad=1, depth=4·wp.
                    double mid = -flight / 2 + i * gap, half = flight / 2;
                    double rad = (half + mid) / 2, depth = (half - mid) / 2 * wp;
                    // Layer i spans i·thick up to (i+1)·thick less the scale slot, the top layer
                    // keeps its full top, and everything is scaled by hp.
                    double z0 = i * thick * hp, z1 = ((i + 1) * thick - (i == layers - 1 ? 0 : scale)) * hp;
                    double zm = (z0 + z1) / 2, han = (z1 - z0) / 2 * Math.Max(0.5, wp);
                    lo.Secs.Add(Ring(RoundSection(path[k], sideX, sideY, rad, zm, depth, han, 5, 24)));
                }
                c.M.Lofts.Add(lo);
            }
            // The base band is only built for more than one layer. Its stage, layers+1, matches
            // the "GLASS CORE" name.
            if (p.OBase && layers > 1)
            {
                OrgLoft lo = new OrgLoft { Mat = 1, Stage = layers + 1 };
                for (int k = 0; k < pv; k++)
                {
                    double dp = k / (double)(pv - 1);
                    double sideX, sideY; SideOf(path, k, out sideX, out sideY);
                    double hp = heightOf(dp) / height, wp = widthOf(dp);
                    // The band uses the innermost layer's offsets pulled 0.8 inward on both sides,
                    // so it sits inside the layer shells.
                    double mid = -flight / 2 + (layers - 1) * gap + 0.8, half = flight / 2 - 0.8;
                    double rad = (half + mid) / 2, depth = Math.Max(0.5, (half - mid) / 2 * wp);
                    double z0 = Math.Max(1, (height - thick * 0.5) * hp);
                    lo.Secs.Add(Ring(RoundSection(path[k], sideX, sideY, rad, z0 / 2, depth, z0 / 2 * Math.Max(0.5, wp), 8, 20)));
                }
                c.M.Lofts.Add(lo);
            }
            if (p.OSkin)
            {
                // vertical posts along the outer edge
                double interval = 3 * sz; double acc = 0;
                // Path length is accumulated, and a post is placed once it reaches 3·sz. acc
                // resets even when the width test then skips the post.
                for (int k = 1; k < pv - 1; k++)
                {
                    acc += (path[k] - path[k - 1]).Len;
                    if (acc < interval) continue; acc = 0;
                    double dp = k / (double)(pv - 1);
                    double sideX, sideY; SideOf(path, k, out sideX, out sideY);
                    if (widthOf(dp) < 0.95) continue; // no posts at the turns
                    double hp = heightOf(dp) * 0.97, half = flight / 2 + 0.35;
                    P3 e0 = Across(path[k], sideX, sideY, half, 0.3);
                    P3 e1 = Across(path[k], sideX, sideY, half, hp);
                    Seg(c.M, e0, e1, V(sideX, sideY, 0));
                }
            }
            List<string> stg = new List<string> { "SITE" };
            for (int i = 0; i < layers; i++) stg.Add("LAYER " + (i + 1));
            stg.Add("GLASS CORE");
            c.M.StageNames = stg.ToArray();
        }

        /// <summary>
        /// Polar radius of a superellipse with semi-axes a and b and exponent e, rotated by rot.
        /// When al equals rot the result is a, and e=2 gives an ordinary ellipse.
        /// </summary>
        private static double SuperR(double al, double a, double b, double e, double rot)
        { double c = Math.Abs(Math.Cos(al - rot)) / a, d = Math.Abs(Math.Sin(al - rot)) / b; return 1.0 / Math.Pow(Math.Pow(c, e) + Math.Pow(d, e), 1.0 / e); }

        // cluster of superellipse volumes around a main volume, each stacked in
        // banded levels of stepped height
        private static void LayeredCluster(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double sz = c.Sz, hz = c.Hz;
            int pieces = (int)Math.Round(Opt(p, s, 0));
            double level = Opt(p, s, 1) * hz;
            double gapH = Math.Min(Opt(p, s, 2) * hz, level * 0.6);
            double gap = Opt(p, s, 3) * sz;
            double cut = Opt(p, s, 4) / 100.0;
            double R = Opt(p, s, 5) * sz, offs = Opt(p, s, 6) * sz;
            double sway = Opt(p, s, 7) / 100.0;
            int count = Math.Max(2, CountOpt(p, s));
            // The exponent v goes from 8.2 (boxy) at sway 0 to 2.2 (nearly elliptical) at sway 1.
            double v = 2.2 + (1 - sway) * 6.0;
            // A fixed seed makes the cluster repeat for the same Seed. Changing the order of nf
            // calls changes every shape.
            System.Random rnd = new System.Random(p.Seed * 11 + 3);
            int lan = c.N(64);

            List<Func<double, double>> rs = new List<Func<double, double>>();
            List<Func<double, double>> ris = new List<Func<double, double>>();
            List<double[]> loc = new List<double[]>();
            Func<double> nf = () => rnd.NextDouble() - 0.5;
            double rp0 = nf() * 0.2, rp1 = nf() * 0.2;
            // The main volume merges two rotated superellipses with a 6-norm, which gives roughly
            // the larger radius with a rounded seam.
            rs.Add(al => { double p1 = SuperR(al, 0.95 * R, 0.36 * R, v, 0.44 + rp0), p2 = SuperR(al, 0.85 * R, 0.34 * R, v, -0.61 + rp1);
                           return Math.Pow(Math.Pow(p1, 6) + Math.Pow(p2, 6), 1.0 / 6.0); });
            // A null inner function means the volume is solid; a cut of 0.02 or less disables the
            // hollow core.
            ris.Add(cut > 0.02 ? (Func<double, double>)(al => cut * R * 0.5 * SuperR(al, 1, 0.75, Math.Max(2.2, v * 0.8), 0.2)) : null);
            // loc holds center x, center y and level count; the main volume sits at the origin
            // with all the pieces.
            loc.Add(new double[] { 0, 0, pieces });

            // Satellites cycle through these six direction, scale and height-step entries, so the
            // seventh satellite reuses the first entry.
            double[] drot = { 175, 85, 268, 352, 128, 220 };
            double[] scl = { 0.98, 1.05, 0.86, 1.0, 1.10, 1.0 };
            double[] hstep = { 1, 2, 1, 2, 1, 2 };
            for (int i = 1; i < count; i++)
            {
                double rot = drot[(i - 1) % 6] * Math.PI / 180.0 + nf() * 0.15;
                double len = (scl[(i - 1) % 6] * R + offs) * (1 + nf() * 0.1);
                double rot2 = nf() * 0.6;
                // f0 cycles through three outlines: a three-lobed round shape, a near-square
                // superellipse that can be hollow, and an elongated superellipse turned across its
                // direction.
                double ca = R * (0.5 + 0.08 * nf()); int f0 = (i - 1) % 3;
                if (f0 == 0) { double ax = ca * 0.82, ih = 0.24 - 0.12 * sway; rs.Add(al => ax * (1 + ih * Math.Cos(3 * (al - rot2))) / (1 + ih * 0.4)); ris.Add(null); }
                else if (f0 == 1) { double a = ca * 0.82; rs.Add(al => SuperR(al, a, a * 0.9, v, rot2)); ris.Add(cut > 0.02 ? (Func<double, double>)(al => cut * a * 0.9 * SuperR(al, 1, 0.9, v, rot2)) : null); }
                else { double a = ca * 1.0, b = ca * 0.55; rs.Add(al => SuperR(al, a, b, v, rot + Math.PI / 2 + rot2 * 0.5)); ris.Add(null); }
                // Satellites are one or two levels lower than the main volume, but never below one
                // level.
                loc.Add(new double[] { Math.Cos(rot) * len, Math.Sin(rot) * len, Math.Max(1, pieces - (int)hstep[(i - 1) % 6]) });
            }
            for (int g = 0; g < rs.Count; g++)
            {
                double cx = loc[g][0], cy = loc[g][1]; int lc = (int)loc[g][2];
                Func<double, double> ro = rs[g], ri = ris[g];
                Func<double, double, double, P3> M = (al, r, z) => V(cx + Math.Cos(al) * r, cy + Math.Sin(al) * r, z);
                Func<double, double, double, double, double, OrgLoft> band = (z0, z1, inOff, outOff, mat) =>
                {
                    OrgLoft lo = new OrgLoft { Mat = (int)mat, Stage = 1 + g };
                    // Solid volumes get two ring sections at z0 and z1. Hollow ones get a wrapped
                    // loft of quad cross-sections swept around the angle.
                    if (ri == null)
                    {
                        foreach (double z in new[] { z0, z1 })
                        {
                            List<P3> sec = new List<P3>(lan); for (int k = 0; k < lan; k++) { double a = 2 * Math.PI * k / lan; sec.Add(M(a, Math.Max(1, ro(a) - outOff), z)); }
                            lo.Secs.Add(Ring(sec));
                        }
                    }
                    else
                    {
                        lo.Wrap = true;
                        for (int k = 0; k < lan; k++)
                        {
                            double a = 2 * Math.PI * k / lan;
                            // The outer radius stays at least 1 beyond the inner one, so the quads
                            // never invert.
                            double iv = ri(a) + inOff, ov = Math.Max(iv + 1, ro(a) - outOff);
                            lo.Secs.Add(Poly(new List<P3> { M(a, iv, z0), M(a, ov, z0), M(a, ov, z1), M(a, iv, z1) }));
                        }
                    }
                    return lo;
                };
                double top = lc * level;
                // The base bands overlap the level bands by 0.02. With OBase and more than one
                // level, the first level's base is inset by 2·gap.
                if (p.OBase && lc > 1)
                { c.M.Lofts.Add(band(0, level - gapH + 0.02, gap * 2, gap * 2, 1)); c.M.Lofts.Add(band(level - gapH, top - gapH + 0.02, gap, gap, 1)); }
                else c.M.Lofts.Add(band(0, top - gapH + 0.02, gap, gap, 1));
                // Each floor band fills the top gapH of its level, and the last is 1.25 times
                // deeper. For level 4, gapH 1 and three levels the bands are 3–4, 7–8 and
                // 10.75–12.
                for (int i = 0; i < lc; i++)
                { double z1 = (i + 1) * level, z0 = z1 - (i == lc - 1 ? gapH * 1.25 : gapH); c.M.Lofts.Add(band(z0, z1, 0, 0, 0)); }
            }
            List<string> names = new List<string> { "SITE" };
            for (int i = 0; i < rs.Count; i++) names.Add("VOLUME " + (i + 1));
            c.M.StageNames = names.ToArray();
        }

        // onion petal field: rings of onion-profiled petals fan out from the center;
        // each inner ring is shorter and taller and turned by half a petal
        private static void OnionPavilion(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double sz = c.Sz, hz = c.Hz;
            double R = Opt(p, s, 0) * hz, len = Opt(p, s, 1) * sz / 2.0;
            int shells = (int)Math.Round(Opt(p, s, 2));
            double stepH = Opt(p, s, 3) * Math.PI / 180.0;
            double spread = Opt(p, s, 4) * Math.PI / 180.0 / 2.0, tilt = Opt(p, s, 5);
            double bulge = Opt(p, s, 6) / 100.0, flare = Opt(p, s, 7) / 100.0;
            int petals = Math.Max(3, CountOpt(p, s));
            // Onion profile along t: it starts at 1, can swell through bulge, and ends at
            // flare·0.35.
            Func<double, double> raw = t => Math.Pow(Math.Max(0, 1 - t), 0.6) * (1 + 2.2 * bulge * t) + flare * 0.35 * Math.Pow(t, 3);
            // raw(0)=1, so mx is at least 1 and onion peaks at 1 over the 101 samples.
            double mx = 0; for (int i = 0; i <= 100; i++) mx = Math.Max(mx, raw(i / 100.0));
            Func<double, double> onion = t => raw(t) / mx;
            int ln = c.N(16), lp = 10, stage = 1;
            // Layers are built from the highest index down, so stage 1 is the innermost ring and
            // the stages match the names built below.
            for (int layer = shells - 1; layer >= 0; layer--)
            {
                // Each higher layer index is 24% shorter radially and 14% taller. R is scaled by
                // Hz and used as the z extent, and len is the radial reach.
                double layerLen = len * (1 - 0.24 * layer), layerR = R * (1 + 0.14 * layer);
                // Each layer turns by half a petal spacing per index, so the rings interleave.
                double oneSpread = spread * (1 - 0.10 * layer), angle = layer * Math.PI / petals;
                for (int k = 0; k < petals; k++)
                {
                    OrgLoft lo = new OrgLoft { Mat = 0, Stage = stage };
                    for (int i = 0; i <= ln; i++)
                    {
                        // tu stops at 0.995 so the last section does not sit exactly at t=1.
                        double tu = 0.995 * i / ln;
                        double toe = layerR * tu;
                        // rwUp is the petal's distance from the axis. It is at least 0.4 and has a
                        // floor that grows with tu for inner layers.
                        double rwUp = Math.Max(Math.Max(0.4, layerLen * onion(tu)), layerLen * (0.16 + 0.22 * layer) * tu);
                        // The petal heading twists by stepH from bottom to top.
                        double head = 2 * Math.PI * k / petals + angle + stepH * tu;
                        double hw = Math.Max(0.02, oneSpread * Math.Pow(Math.Max(0, 1 - Math.Pow(tu, 1.8)), 0.75));
                        // The half-width tapers toward the top but stays at least 0.09/rwUp
                        // radians (an arc of about 0.09), capped at oneSpread.
                        hw = Math.Max(hw, Math.Min(oneSpread, 0.09 / rwUp));
                        // Thickness is capped at 45% of the radius, so r−th stays positive.
                        double th = Math.Min(tilt, rwUp * 0.45);
                        List<P3> s0 = new List<P3>(), s1 = new List<P3>();
                        for (int j = 0; j <= lp; j++)
                        {
                            double a = -1 + 2.0 * j / lp, al = head + a * hw;
                            // The petal face bows inward by 8% at its side edges (a=±1).
                            double r = rwUp * (1 - 0.08 * a * a);
                            s0.Add(V(Math.Cos(al) * r, Math.Sin(al) * r, toe));
                            s1.Add(V(Math.Cos(al) * (r - th), Math.Sin(al) * (r - th), toe));
                        }
                        lo.Secs.Add(Band(s0, s1));
                    }
                    c.M.Lofts.Add(lo);
                }
                stage++;
            }
            if (p.OBase)
            {
                // The glass core uses the innermost layer's width and 72% of that layer's height.
                double rootWidth = len * (1 - 0.24 * (shells - 1)), rootLength = R * (1 + 0.14 * (shells - 1)) * 0.72;
                List<List<P3>> core = new List<List<P3>>();
                for (int i = 0; i <= 8; i++)
                {
                    // The top ring shrinks to 0.3 to close the core, and rings 6 and 7 taper by a
                    // cosine.
                    double t = i / 8.0, dw = i == 8 ? 0.3 : rootWidth * onion(t * 0.72) * 0.8 * (i >= 6 ? Math.Cos((i - 5) / 3.0 * Math.PI / 2 * 0.95) : 1);
                    core.Add(Circle(0, 0, rootLength * t, Math.Max(0.3, dw), 36));
                }
                c.M.Lofts.Add(RingLoft(core, 1, stage));
            }
            List<string> names = new List<string> { "SITE" };
            for (int layer = shells - 1; layer >= 0; layer--)
                names.Add(layer == 0 ? "OUTER PETALS" : (layer == 1 ? "INNER PETALS" : "CENTRAL PETALS"));
            names.Add("GLASS CORE");
            c.M.StageNames = names.ToArray();
        }
    }
}
