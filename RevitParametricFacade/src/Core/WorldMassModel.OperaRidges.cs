using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitParametricFacade.Core
{
    public static partial class WorldMassModel
    {
        // ═════════════════════════════════════════════════════════════════
        //  RIDGE BODIES — a ridge polyline in plan with a height profile
        //  along it; the body is lofted through horizontal rings cut at
        //  rising levels and closed just over the peak.
        private static void RidgeBody(Ctx c, RidgeField f, int levels, int mat, int stage, double bandM, List<List<P3>> ringsOut)
        {
            // Prepare runs before the field is queried for Peak or RingAt.
            f.Prepare();
            double hmax = f.Peak().Z;
            int    n    = c.N(48);
            // rings from the ground to just under the peak, eased so they
            // crowd toward the top
            var rings = new List<List<P3>>();
            for(int i=0;i<=levels;i++){
                double t=(double)i/levels;
                // Levels crowd toward the top: with levels 4, i 2 gives t 0.5 and 1-0.5^1.6 ≈ 0.67
                // of hmax. The last level ring stops at 98.5%, under the apex ring.
                double z0 = (i==0)?0.02 : (i==levels)? hmax*0.985 : hmax*(1-Math.Pow(1-t,1.6));
                rings.Add(f.RingAt(z0, n));
            }
            // apex closer: a tiny ring around the peak closes the loft
            var pk3=f.Peak(); var apex=new List<P3>(n);
            // The apex ring has the same n points that each RingAt call is given, with radius 0.4,
            // at Z0 + hmax.
            for(int i=0;i<n;i++){ double a=2*Math.PI*i/n; apex.Add(new P3(pk3.X+Math.Cos(a)*0.4, pk3.Y+Math.Sin(a)*0.4, f.Z0+hmax)); }
            rings.Add(apex);
            OrgLoft L=RingLoft(rings, mat, stage);
            c.M.Lofts.Add(L);
            // The caller's list receives every ring, including the apex ring. Passing null skips
            // this.
            ringsOut?.AddRange(rings);
            // horizontal bands on the skin every bandM
            if (bandM>0.5 && c.P.OSkin) for(double zb=bandM; zb<hmax-0.5; zb+=bandM){
                var br=f.RingAt(zb,n);
                for(int i=0;i<br.Count;i++){
                    var a=br[i]; var b=br[(i+1)%br.Count];
                    // member normal points away from the peak, tilted upward
                    P3 mid=(a+b)*0.5; P3 plan=f.Peak();
                    // The normal's vertical part is 0.6 times its horizontal distance from the
                    // peak, which tilts it about 31° above horizontal.
                    var nr=V(mid.X-plan.X, mid.Y-plan.Y, 0.6*Math.Sqrt((mid.X-plan.X)*(mid.X-plan.X)+(mid.Y-plan.Y)*(mid.Y-plan.Y))).Unit;
                    c.M.Members.Add(new Seg3(a, b, nr));
                }
            }
        }

        private static void OperaRidges(Ctx c)
        {
            MassFormParameters p=c.P; OrgSpec s=c.S;
            double Sz=c.Sz, Hz=c.Hz;
            double L  = Opt(p,s,0)*Sz;          // ridge length (x)
            double W  = Opt(p,s,1)*Sz;          // footprint depth (y)
            double H  = Opt(p,s,2)*Hz;          // peak height
            double R  = Opt(p,s,3)/100.0;       // height of the second ridge 0..1
            double cw = Opt(p,s,4)/100.0;       // sideways bend of the main ridge
            double gw = Opt(p,s,5)/100.0;       // office lens size
            double P  = Opt(p,s,6)*Hz;          // platform height
            double op = Opt(p,s,7);             // skin band spacing
            int nOff  = CountOpt(p,s);
            // drop is nonzero only with OBase and P over 0.3, and both ridge fields start from it.
            double drop=p.OBase && P>0.3 ? P : 0;  // platform under both masses

            // podium block on the platform
            if (drop>0.3){
                var stA=new StudioBody{ Cx=L*0.05, Cy=W*0.25, A=L*0.6, B=W*0.9, H=drop, E=2.4, P=1.6, Flat=0.5, Top=0.55, Mat=2, Lens=0.2 };
                StudioAdd(c, stA, 0);
            }

            // ── Mass A: the main ridge, bending sideways ─────────────────
            double half=L/2;
            double halfW=W/2;
            var fA=new RidgeField{ Z0=drop };
            // Example: cw 0.5 and halfW 20 give a sideways swing of 5.5.
            double ry=cw*halfW*0.55;
            fA.Ridge.Add(new Pt2(-half*0.98, -ry*0.9));
            fA.Ridge.Add(new Pt2(-half*0.55, -ry*0.55));
            fA.Ridge.Add(new Pt2(-half*0.05,  ry*0.1));
            fA.Ridge.Add(new Pt2( half*0.38,  ry*0.75));
            fA.Ridge.Add(new Pt2( half*0.72,  ry*0.55));
            fA.Ridge.Add(new Pt2( half*0.98,  ry*0.1));
            // height climbs to the peak at two thirds of the ridge, then
            // falls off; the flanks swell mid-ridge
            fA.Height=t=> t<0.66 ? H*(0.04+0.96*Math.Pow(t/0.66,1.65))
                                 : H*Math.Max(0, 1-Math.Pow((t-0.66)/0.34, 1.15)*0.97);
            // The right flank peaks near t 0.40, where t^0.75 = 0.5, at 0.95 of halfW. The t/0.98
            // clamp returns it to its 0.30 base from t 0.98 on. The left flank below peaks near t
            // 0.44 at 0.70 of halfW.
            fA.WidthR=t=> halfW*(0.30+0.70*Math.Sin(Math.PI*Math.Pow(Math.Min(1,t/0.98),0.75)))*0.95;
            fA.WidthL=t=> halfW*(0.22+0.78*Math.Sin(Math.PI*Math.Pow(Math.Min(1,t/0.98),0.85)))*0.70;
            fA.ExpR=1.35; fA.ExpL=0.78;

            var ringsA=new List<List<P3>>();
            RidgeBody(c, fA, c.N(16), 0, 1, op, ringsA);
            // an office lens set into the south flank where the skin
            // passes 62% of the peak height
            if (gw>0.05){
                var pk=fA.Peak();
                // dir 0 and inSign -1 make the walk run straight toward -y from the peak.
                double t0=0.66; double dir=0; double inSign=-1;
                // walk south from the peak until the skin drops below
                // the upper band
                double lw=fA.WidthL(t0); double lo=0, hi=lw;
                for(int it=0; it<30; it++){ double mid=(lo+hi)/2;
                    double z=fA.Z(pk.X+dir*mid, pk.Y+inSign*mid);
                    if (z>H*0.62) lo=mid; else hi=mid; }
                double ix=pk.X+dir*lo, iy=pk.Y+inSign*lo;
                double zs=fA.Z(ix,iy);
                // skin normal from central differences
                double eps=2.0;
                // The normal is (-dz/dx, -dz/dy, 1), using central differences 2 units to each
                // side.
                var nA=V(-(fA.Z(ix+eps,iy)-fA.Z(ix-eps,iy))/(2*eps),
                         -(fA.Z(ix,iy+eps)-fA.Z(ix,iy-eps))/(2*eps), 1.0).Unit;
                double wu=Math.Max(6, half*0.22*(0.5+gw));
                double wv=Math.Max(6, H*0.30*(0.5+gw));
                var cenA=V(ix,iy, drop+zs-0.6);
                var refX=V(1,0,0);
                // FitLens may change nA, wu and wv, and the lens is added only when it returns
                // true.
                if (FitLens(cenA, refX, ref nA, ref wu, ref wv, 75, 0.5)){
                    // Thickness is 12% of the smaller side, at least 1.2.
                    double th=Math.Max(1.2, Math.Min(wu,wv)*0.12);
                    c.M.Lofts.Add(Lens(cenA, refX, nA, wu, wv, th, 36, c.N(6), 2));
                    if (p.OSkin) LensLattice(c.M, cenA, refX, nA, wu, wv, th, Math.Max(2.5, Math.Min(wu,wv)/6.0));
                }
            }

            // ── Mass B: a lower ridge further north, grounding out at
            //    both ends. ──────────────────────────────────────────────
            var fB=new RidgeField{ Z0=drop }; double hB=H*R;
            // At 1.45·halfW, this ridge lies beyond half the footprint depth.
            double dy=halfW*1.45;
            fB.Ridge.Add(new Pt2(-half*0.30, dy*0.78));
            fB.Ridge.Add(new Pt2( half*0.02, dy*0.95));
            fB.Ridge.Add(new Pt2( half*0.36, dy*1.00));
            fB.Ridge.Add(new Pt2( half*0.66, dy*0.86));
            // The ends sit at 5% of hB, and the top is at t 0.6.
            fB.Height=t=> hB*(0.05+0.95*(t<0.6? Math.Pow(t/0.6,1.5) : Math.Max(0,1-Math.Pow((t-0.6)/0.4,1.2))));
            fB.WidthL=t=> halfW*0.50*(0.30+0.70*Math.Sin(Math.PI*Math.Min(1.0,t)));
            fB.WidthR=t=> halfW*0.45*(0.30+0.70*Math.Sin(Math.PI*Math.Min(1.0,t)));
            fB.ExpL=0.9; fB.ExpR=1.3;
            RidgeBody(c, fB, c.N(12), 0, 1, op, null);

            // ── small studios fanned around the ridges ──────────────────
            for(int i=0;i<nOff;i++){
                // Angles run evenly from -2.2 to 2.2 rad. nOff 5 gives -2.2, -1.1, 0, 1.1 and 2.2,
                // while nOff 1 gives only -2.2.
                double pos=-2.2 + i*(4.4/Math.Max(1,nOff-1));    // angle in radians
                // Studios sit on an ellipse with semi-axes half·0.55 and halfW·0.75.
                double gx=Math.Cos(pos), gy=Math.Sin(pos);
                var st=new StudioBody{
                    Cx=gx*half*0.55, Cy=gy*halfW*0.75,
                    A=half*0.42, B=Math.Max(4, halfW*0.09), H=Math.Max(2.5, H*0.12),
                    Z0=drop*0.2, Rot=pos, E=2.2, P=1.5, Flat=0, Top=0.30, TopB=0.15, Lens=1.2,
                    LeanX=-half*0.10, Mat=2
                };
                StudioAdd(c, st, 0);
            }

            c.M.StageNames=new[]{ "PLAZA","SHELLS","GLASS" };
        }
    }
}
