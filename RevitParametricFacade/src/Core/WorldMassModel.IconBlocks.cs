using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        // ─────────────────────────────────────────────────────────────────
        //  14. FIGURE-8 BLOCK — one closed loop of building, pinched by a
        //      bite from each long side; the storey count swells and falls
        //      along the loop between a low and a high corner.
        private static void FigureEightBlock(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double W = Opt(p,s,0)*c.Sz;     // plan width
            double D = Opt(p,s,1)*c.Sz;     // plan depth (module)
            double hh= Opt(p,s,6)*c.Hz;     // storey
            int    hi= (int)Opt(p,s,2);     // most storeys
            int    lo= (int)Opt(p,s,3);     // fewest storeys
            // Percent of half the depth: 40 with D 30 gives a 6-unit bite from each side.
            double bite = Opt(p,s,4)/100.0 * D*0.5;     // bite depth from each long side
            double guard= Opt(p,s,5)*c.Sz;   // strip width
            double A   = Opt(p,s,7)/100.0;   // corner rounding
            // There are never fewer than 8 strips around the loop.
            int    N   = Math.Max(8, CountOpt(p,s));
            double hx=W/2, hz=D/2;

            // centre line of the loop, counter-clockwise from (-hx,-hz),
            // with one bite from each long side meeting near x=0
            var O = new List<Pt2>{
                new Pt2(-hx+guard/2, -hz+guard/2),          // 0 front left
                new Pt2(0, -hz+guard/2+bite),               // 1 front bite apex
                new Pt2( hx-guard/2, -hz+guard/2),          // 2 front right
                new Pt2( hx-guard/2, +hz-guard/2),          // 3 back right
                new Pt2(0, +hz-guard/2-bite),               // 4 back bite apex
                new Pt2(-hx+guard/2, +hz-guard/2)           // 5 back left
            };
            var path = new List<Pt2>();
            // Example: A 0.5 with hx 30 and hz 15 gives 0.5·15·0.6 = 4.5. Below 0.5 every corner
            // stays sharp.
            double ar = A * Math.Min(hx,hz)*0.6;
            for (int i=0;i<O.Count;i++){
                // Adding O.Count before subtracting 1 keeps the previous index non-negative at i =
                // 0.
                Pt2 v=O[i], o=O[(i+O.Count-1)%O.Count], n=O[(i+1)%O.Count];
                bool apex = (i==1) || (i==4);  // the bite apexes stay sharp
                if (apex || ar < 0.5){ path.Add(v); continue; }
                double p1=Math.Sqrt((v.X-o.X)*(v.X-o.X)+(v.Y-o.Y)*(v.Y-o.Y));
                double p2=Math.Sqrt((n.X-v.X)*(n.X-v.X)+(n.Y-v.Y)*(n.Y-v.Y));
                // The radius is capped at 45% of the shorter adjoining edge, so the roundings at
                // the two ends of one edge never overlap.
                double rr=Math.Min(ar,Math.Min(p1,p2)*0.45);
                Pt2 A2=new Pt2(v.X+(o.X-v.X)/p1*rr, v.Y+(o.Y-v.Y)/p1*rr);
                Pt2 B2=new Pt2(v.X+(n.X-v.X)/p2*rr, v.Y+(n.Y-v.Y)/p2*rr);
                // Quadratic Bézier from A2 through control point v to B2, giving seven points per
                // rounded corner.
                for (int s2=0;s2<=6;s2++){ double u=s2/6.0, w=1-u;
                    path.Add(new Pt2(w*w*A2.X+2*w*u*v.X+u*u*B2.X, w*w*A2.Y+2*w*u*v.Y+u*u*B2.Y)); }
            }
            // arc-length parameterisation of the single loop
            int K=path.Count; var cum=new double[K+1]; double tot=0;
            // cum[i] is the arc length up to path[i]. The wrap back to path[0] includes the
            // closing segment, so tot is the full loop perimeter.
            for (int i=0;i<K;i++){ Pt2 a=path[i],b=path[(i+1)%K]; tot+=Math.Sqrt((b.X-a.X)*(b.X-a.X)+(b.Y-a.Y)*(b.Y-a.Y)); cum[i+1]=tot; }
            // Returns the arc-length fraction of the nearest path vertex, not a projection onto a
            // segment, so it is only as precise as the vertex spacing.
            Func<Pt2,double> sOf = q =>{ int best=0;double bd=double.MaxValue;
                for(int i=0;i<K;i++){double d=(path[i].X-q.X)*(path[i].X-q.X)+(path[i].Y-q.Y)*(path[i].Y-q.Y);if(d<bd){bd=d;best=i;}}
                return cum[best]/tot; };
            // storey count rises from the low corner to the high corner
            // along the loop and falls back on the other way round
            double sHi = sOf(new Pt2(hx-guard/2, hz-guard/2));
            double sLo = sOf(new Pt2(-hx+guard/2, -hz+guard/2));
            Func<double,double> stAt = sx =>{
                // rel and span are wrapped into [0,1), so the low and high corners can sit
                // anywhere on the loop. t climbs from 0 to 1 over the span from low to high, then
                // falls back to 0 over the rest.
                double rel=((sx-sLo)%1+1)%1, span=((sHi-sLo)%1+1)%1;
                // Example: with span 0.5, rel 0.25 gives t 0.5, and rel 0.75 gives
                // (1-0.75)/(1-0.5) = 0.5, so both ways round the loop match.
                double t = rel<=span ? rel/span : (1-rel)/(1-span);
                // The exponent bends the rise. t 0.5 gives 0.5^1.15 ≈ 0.45, so lo 3 and hi 12
                // yield 3 + 9·0.45 ≈ 7 storeys.
                return lo + (hi-lo)*Math.Pow(t,1.15); };
            // strips along the loop
            for(int i=0;i<N;i++){
                double s0=i*(tot/N), s1=(i+1)*(tot/N);
                double sm=(s0+s1)/2;
                // Every strip gets at least one storey, even when lo is 0.
                int st2=Math.Max(1,(int)Math.Round(stAt(sm/tot)));
                // The strip runs 0.3 past each end so neighbouring prisms overlap. The skin strip
                // below uses the exact range, so its edge members don't double up.
                var strip=StripAt(path, cum, tot, s0-0.3, s1+0.3, guard);
                if (strip!=null) c.M.Lofts.Add(Prism(strip, 0, st2*hh, 0, 1));
                if (p.OSkin){
                    var str2=StripAt(path, cum, tot, s0, s1, guard);
                    // Each edge ring sits 0.05 below its floor level.
                    if (str2!=null) for(int k=1;k<=st2;k++){ double cz=k*hh-0.05;
                        for(int q=0;q<str2.Count;q++){ Pt2 a=str2[q],b=str2[(q+1)%str2.Count];
                            c.M.Members.Add(new Seg3(V(a.X,a.Y,cz),V(b.X,b.Y,cz),V(0,0,1))); } }
                }
            }
            // central service core bridging the two bite apexes
            Block(c,0,0, guard*0.9, D-guard-2*bite+0.6, 0, Math.Max(1,Math.Min(2,lo))*hh, 0,2);
            if (p.OBase){
                // Two 0.3-thick base pads, one each side of the core, follow the bite lines.
                c.M.Lofts.Add(Prism(new List<Pt2>{
                    new Pt2(-hx+guard, -hz+guard), new Pt2(-guard*0.45, -hz+guard+bite*0.9), new Pt2(-guard*0.45, hz-guard-bite*0.9), new Pt2(-hx+guard, hz-guard)},0,0.3,2,0));
                c.M.Lofts.Add(Prism(new List<Pt2>{
                    new Pt2(guard*0.45,-hz+guard+bite*0.9), new Pt2(hx-guard, -hz+guard), new Pt2(hx-guard, hz-guard), new Pt2(guard*0.45,hz-guard-bite*0.9)},0,0.3,2,0));
            }
            c.M.StageNames = new[]{"COURTYARDS","LOOP","CENTRE"};
        }

        // A constant-width strip following the path from arc-length s0 to s1
        // (wrapping), as a closed band polygon.
        private static List<Pt2> StripAt(List<Pt2> path, double[] cum, double tot, double s0, double s1, double w)
        {
            int K=path.Count;
            Func<double,Pt2> at = sx =>{
                // Folds any arc length, including the negative and past-the-end values from the
                // ±0.3 extension, into [0, tot).
                sx=(sx%tot+tot)%tot;
                for(int i=0;i<K;i++) if (sx<=cum[i+1]){
                    // The Max keeps a zero-length segment from giving a zero divisor.
                    Pt2 a=path[i],b=path[(i+1)%K]; double f=(sx-cum[i])/Math.Max(1e-9,cum[i+1]-cum[i]);
                    return new Pt2(a.X+(b.X-a.X)*f, a.Y+(b.Y-a.Y)*f); }
                return path[0]; };
            // Samples roughly every 3 units of arc, with never fewer than 2 segments.
            int segs=Math.Max(2,(int)Math.Ceiling((s1-s0)/3.0));
            var left=new List<Pt2>(); var right=new List<Pt2>();
            for(int i=0;i<=segs;i++){
                double s=s0+(s1-s0)*i/segs;
                // The tangent is the chord between points 0.5 ahead and 0.5 behind, which smooths
                // direction changes at vertices.
                Pt2 pt=at(s), fw=at(s+0.5), bk=at(s-0.5);
                double tx=fw.X-bk.X, ty=fw.Y-bk.Y, tl=Math.Sqrt(tx*tx+ty*ty);
                // A degenerate tangent drops the sample from both sides together, so left and
                // right stay matched.
                if (tl<1e-9) continue;
                // Unit normal to the left of the direction of travel.
                double nx=-ty/tl, ny=tx/tl;
                left.Add (new Pt2(pt.X+nx*w/2, pt.Y+ny*w/2));
                right.Add(new Pt2(pt.X-nx*w/2, pt.Y-ny*w/2));
            }
            // Callers skip a null strip.
            if (left.Count<2) return null;
            // The right side is reversed and appended, so the outline runs forward along one edge
            // and back along the other, giving a closed band that does not cross itself.
            right.Reverse(); left.AddRange(right); return left;
        }

        // ─────────────────────────────────────────────────────────────────
        private static void InvertedZiggurat(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double baseW = Opt(p,s,0)*c.Sz;     // footprint width
            double baseD = Opt(p,s,1)*c.Sz;
            double height= Opt(p,s,2)*c.Hz;
            double plinth= Opt(p,s,3)*c.Hz;     // heavy bottom storey
            double inset = Opt(p,s,4);         // each tier wider
            double overh = Opt(p,s,5);         // lattice offset beyond the crown
            double sket  = Opt(p,s,6);         // lattice post spacing
            double pitch = Opt(p,s,7);          // column pitch around the stem
            int cores    = CountOpt(p,s);

            double plinthTop = 0;
            if (p.OBase && plinth > 0.3){
                Block(c, 0,0, baseW*1.16, baseD*1.2, 0, plinth*0.5, 2,0);
                Block(c, 0,0, baseW*1.07, baseD*1.1, plinth*0.5, plinth, 2,0);
                plinthTop = plinth;
            }
            // the narrow stem above the plinth; the tiers over it grow
            // wider upward
            double sz = Math.Max(3.2, (height-plinthTop)/8.2);
            double towerW = sz*2.2;
            // The extra 0.1 lets the stem run into the first tier.
            Block(c,0,0, baseW*0.56, baseD*0.6, plinthTop, plinthTop+towerW+0.1, 1,1);
            // column raster around the stem, leaving its footprint free
            if (p.OSkin){
                int  nx=Math.Max(2,(int)Math.Round(baseW/pitch));
                int  ny=Math.Max(2,(int)Math.Round(baseD/pitch));
                for(int i=0;i<=nx;i++) for(int j=0;j<=ny;j++){
                    double px=-baseW/2+baseW*i/nx, py=-baseD/2+baseD*j/ny;
                    // Columns near the centre, where the stem stands, are skipped.
                    if (Math.Abs(px)<baseW*0.27 && Math.Abs(py)<baseD*0.29) continue;
                    Post(c, px, py, plinthTop, plinthTop+towerW); }
            }
            double zc=plinthTop+towerW, cw=baseW*0.86, cd=baseD*0.86;
            // Holds the lowest tier's base and size, because the loop below grows zc, cw and cd
            // while the cores are placed from these.
            double cur_zc=zc, cur_cw=cw, cur_cd=cd;
            for(int s2=0;s2<3;s2++){
                Block(c,0,0,cw,cd,zc,zc+sz,0,2);
                // Each tier grows by inset on every side.
                zc+=sz; cw+=2*inset; cd+=2*inset; }
            double hzc=zc+sz*3;
            // The crown is three tiers tall and inset/2 wider per side than the last tier.
            Block(c,0,0,cw+inset,cd+inset,zc,hzc,0,2);
            // lattice posts ringing the crown, set off from its faces
            if (p.OSkin && overh>0.05){
                double rx=cw+inset, ry=cd+inset;
                double z0=zc-sz*0.6, z1=hzc;
                double xs=rx/2+overh/2, ys=ry/2+overh/2;
                // Posts start one spacing in from a corner and stop at least half a spacing short
                // of the far corner, leaving the corners free.
                for(double y=-rx/2+sket; y<rx/2-sket*0.5; y+=sket){
                    Post(c, y, ys, z0, z1);
                    Post(c, y, -ys, z0, z1); }
                for(double x=-ry/2+sket; x<ry/2-sket*0.5; x+=sket){
                    Post(c, xs, x, z0, z1);
                    Post(c, -xs, x, z0, z1); }
            }
            // cores: service blocks set against the tiers, alternating
            // between the lowest tier and the one above
            for(int i=0;i<cores;i++){
                // Both values come from i, so sides 0 and 2 always take the lowest tier and sides
                // 1 and 3 always the tier above.
                int stt=i%4, bandArea=i%2;            // which side, which tier
                // The fractional part of i·0.618 spreads cores along a face within [-0.3, 0.3); i
                // 1 gives 0.071.
                double along=-0.3+0.6*((i*0.618)%1.0);
                double cwid=baseW*0.12, cdep=baseD*0.14;
                double pz=cur_zc+sz*(0.3+0.9*bandArea);              // rising with the tier
                double icw=cur_cw+2*inset*bandArea, icd=cur_cd+2*inset*bandArea;
                double cu=inset*2.2+2.5;                               // core depth
                switch(stt){
                 // The core centre sits cu/2 outside the tier face, and its depth of cu+1 makes it
                 // reach 1.0 into the tier.
                 case 0: Block(c,along*baseW,-icd/2-cu/2+0.5,cwid,cu+1.0,pz,pz+sz*1.6,0,2); break; // front row
                 case 1: Block(c,along*baseW, icd/2+cu/2-0.5,cwid,cu+1.0,pz,pz+sz*1.6,0,2); break; // back row
                 case 2: Block(c,-icw/2-cu/2+0.5,along*baseD,cu+1.0,cdep,pz,pz+sz*1.6,0,2); break; // side row
                 default: Block(c, icw/2+cu/2-0.5,along*baseD,cu+1.0,cdep,pz,pz+sz*1.6,0,2); break;  // side row
                }
            }
            c.M.StageNames=new[]{"PLINTH","GROUND","BLOCK"};
        }

        // ─────────────────────────────────────────────────────────────────
        private static void CutCourtyardBox(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double W = Opt(p,s,0)*c.Sz;     // long side
            double D = Opt(p,s,1)*c.Sz;     // short side
            double hh= Opt(p,s,2)*c.Hz;     // box height
            double gap= Opt(p,s,3);         // gap between boxes
            double g = Opt(p,s,4);          // slot width
            double gV= Opt(p,s,5)/100.0;    // glass cross length factor
            double gG= Opt(p,s,6)/100.0;    // glass height factor
            double col=Opt(p,s,7);          // ground-floor recess
            int N = Math.Max(1,CountOpt(p,s));
            // Ground-storey height: hh split into round(hh/4) storeys, at least 3. Math.Round
            // takes halves to even, so hh 14 gives 4 storeys of 3.5 and hh 10 gives 2 of 5.
            double sa= Math.Max(3.0, hh/Math.Max(1,Math.Round(hh/4.0)));
            // ground slab
            if (p.OBase) Block(c, 0,0, W*1.25, D*1.35, -0.3, 0.02, 2,0);

            // N boxes in a row, each split into four quarters by a cross
            // of slots
            double stepX = (W-gap*(N-1))/N;
            // Box width is W less the N-1 gaps, shared among N boxes: W 60, gap 4 and N 3 give
            // 17.33.
            for(int i=0;i<N;i++){
                double stepCX = -W/2+stepX/2+i*(stepX+gap);
                double stepCY = 0;
                double fw=stepX*gV, fd=D*gV*0.9;
                // Each quarter is half the box less half the slot, so two quarters and the slot
                // fill the box exactly.
                double ty=(stepX-g)/2, tz=(D-g)/2;
                foreach(int sx in new[]{-1,1}) foreach(int sy in new[]{-1,1}){
                    double cx=stepCX+sx*(g/2+ty/2), cy=stepCY+sy*(g/2+tz/2);
                    Block(c, cx, cy, ty, tz, sa, hh, 0,1);
                    // The ground part is narrowed by col and shifted toward the slot, which sets
                    // back only its outer x face. It runs 0.05 into the part above.
                    Block(c, cx+(col>0? -sx*col/2:0), cy, ty-(col>0? col:0), tz, 0, sa+0.05,0,1); }
                // closing the slot ends beyond the glass cross
                double gx=(stepX-fw)/2, gy=(D-fd)/2;
                // The extra 0.1 overlaps the closing blocks into the slot walls.
                if (gx>0.3){ Block(c, stepCX-stepX/2+gx/2, stepCY, gx, g+0.1, 0,  hh,0,1);
                             Block(c, stepCX+stepX/2-gx/2, stepCY, gx, g+0.1, 0,  hh,0,1); }
                if (gy>0.3){ Block(c, stepCX, stepCY-D/2+gy/2, g+0.1, gy, 0,  hh,0,1);
                             Block(c, stepCX, stepCY+D/2-gy/2, g+0.1, gy, 0,  hh,0,1); }
                // glass cross in the slots
                double gt=Math.Max(0.5, hh*gG);
                Block(c, stepCX, stepCY, fw, g, 0,  gt, 1,2);        // long
                Block(c, stepCX, stepCY, g,  fd,  0,  gt, 1,2);       // short
                // posts along both faces of the glass cross
                if (p.OSkin){
                    // The post step is an eighth of the arm but never under 1.2. The 0.01 keeps
                    // the end post despite accumulated rounding.
                    for(double z=-fw/2; z<=fw/2+0.01; z+=Math.Max(1.2,fw/8)){
                        Post(c, stepCX+z, stepCY-g/2, 0, gt); Post(c, stepCX+z, stepCY+g/2, 0, gt); }
                    for(double z=-fd/2; z<=fd/2+0.01; z+=Math.Max(1.2,fd/8)){
                        Post(c, stepCX-g/2, stepCY+z, 0, gt); Post(c, stepCX+g/2, stepCY+z, 0, gt); }
                }
                // A half-depth link fills each gap up to ground-storey height. No link follows the
                // last box.
                if (i<N-1 && gap>0.3) Block(c, stepCX+stepX/2+gap/2, stepCY, gap, D*0.5, 0, sa, 1,2);
            }
            c.M.StageNames=new[]{"GROUND","BOXES","GLASS"};
        }

        // ─────────────────────────────────────────────────────────────────
        private static void TerracedCampus(Ctx c)
        {
            MassFormParameters p = c.P; OrgSpec s = c.S;
            double W = Opt(p,s,0)*c.Sz;     // bar length (x)
            double D = Opt(p,s,1)*c.Sz;     // bar combined depth (y)
            double wd= Opt(p,s,2)*c.Sz;     // volume footprint width
            // N is at least 2, so the tower under the terrace storey has at least one storey.
            int    N = Math.Max(2,(int)Opt(p,s,3));
            double cV= Opt(p,s,4)*c.Hz;     // storey
            double ov= Opt(p,s,5);          // roof overhang
            double set=Opt(p,s,6);          // setback
            double pk= Opt(p,s,7)*c.Hz;     // end block height
            int colsN=CountOpt(p,s);
            double slab=0.5;
            // zc stays 0, so every volume starts at the ground.
            double zc=0;
            double bx=-W/2, by=-D/2;
            Action<double,double,double,double> vol=(cx,cy,w,d)=>{
                // tower for this volume
                double h=(N-1)*cV;
                Block(c,cx,cy,w,d,zc,zc+h,0,1);
                // set-back terrace storey on top
                bool alongX=w>d;
                // The terrace storey shifts set/2 away from the origin, leaving the open strip on
                // the side facing it.
                double sx=alongX? 0 : (cx<0? -set/2:set/2);
                double sy=alongX? (cy<0? -set/2:set/2):0;
                double sw=alongX? w : w-set, sd=alongX? d-set : d;
                Block(c,cx+sx,cy+sy,sw,sd,zc+h,zc+h+cV,0,1);
                var r1=Prism(RectPts(cx+sx,cy+sy,sw+2*ov,sd+2*ov,0), zc+h+cV,zc+h+cV+slab,0,2);
                r1.Roof=true; c.M.Lofts.Add(r1);
                // roof over the tower at terrace level + overhang
                var r0=Prism(RectPts(cx,cy,w+2*ov,d+2*ov,0), zc+h,zc+h+slab,0,2);
                r0.Roof=true; c.M.Lofts.Add(r0);
                // planted strip on the terrace, on the setback side
                if (p.OBase && set>0.3){
                    var pk2=Prism(RectPts(cx-sx*(w/set-1),cy-sy*(d/set-1),alongX? w:set, alongX?set:d, 0), zc+h+slab, zc+h+slab+0.35, 2, 2);
                    c.M.Lofts.Add(pk2);
                }
                // exterior columns along the long faces, under the overhang
                if (p.OSkin && colsN>0){
                    // Bays are about 8 units long, with at least 2 of them.
                    int K=Math.Max(2,(int)Math.Round((alongX? w:d)/8.0));
                    double span=alongX? w : d;
                    for(int k=0;k<=K;k++) for(int j=0;j<colsN;j++){
                        // Spreads colsN columns around each bay line. With K 2 and colsN 2, f is
                        // 0.125, 0.375, 0.625 and 0.875, and -0.125 and 1.125 are dropped.
                        double f=(k+(j+0.5)/colsN-0.5)/K;
                        if (f<0||f>1) continue;
                        double fx=-span/2 + span*f;
                        if (alongX){
                            // Posts stand 0.7 of the overhang outside the face and rise from the
                            // ground to the tower roof.
                            Post(c, cx+fx, cy-d/2-ov*0.7, 0, zc+h);
                            Post(c, cx+fx, cy+d/2+ov*0.7, 0, zc+h);
                        } else {
                            Post(c, cx-w/2-ov*0.7, cy+fx, 0, zc+h);
                            Post(c, cx+w/2+ov*0.7, cy+fx, 0, zc+h);
                        }
                    }
                }
            };
            // an L: a long bar along the front, a wing up one side
            vol(0, by+wd/2, W, wd);
            // The wing starts where the front bar ends in y and fills the remaining D-wd. It is
            // centred wd/2 in from the left edge, so it meets the bar at the corner of the L.
            vol(bx+wd/2, by+wd+(D-wd)/2, wd, D-wd);
            // Drawn only when pk exceeds 0.3, at the right end of the wing's depth band.
            if (pk>0.3) Block(c, W/2-wd*0.3, by+wd+(D-wd)*0.5, wd*0.6, D-wd, 0, pk, 1,2);
            c.M.StageNames=new[]{"BARS","TERRACES","ROOFS"};
        }
    }
}
