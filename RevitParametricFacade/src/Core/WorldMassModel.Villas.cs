/*
 * Builds parametric massing models for a suburban house, eight villa types and a classical palace.
 * Each builder reads eight option values through Opt(p,s,i) and a count through CountOpt, scales
 * plan sizes by c.Sz and storey heights by c.Hz, and appends extruded rectangles to c.M.Lofts
 * (plus a few frusta to c.M.Revolves). Roofs, posts, rails, pools and domes come from shared
 * helpers that receive the same Ctx. Rectangles are placed by centre and size, so offsets such as
 * w/2-gw/2 flush one part against another's edge. Every builder ends by setting c.M.StageNames to
 * three labels.
 */
using System; using System.Collections.Generic; using System.Linq;
using Autodesk.Revit.DB; using Autodesk.Revit.DB.Structure;

namespace RevitParametricFacade.Core {
  public static partial class WorldMassModel {
    // ================= Suburban house =================
    static void Suburban(Ctx c) {
      var p=c.P; var s=c.S;
      // Only w, dp and gw are multiplied by c.Sz and mH by c.Hz; pitch, overhang, garage
      // projection gp and porch width pw are used unscaled.
      double w=Opt(p,s,0)*c.Sz,dp=Opt(p,s,1)*c.Sz,mH=Opt(p,s,2)*c.Hz,pitch=Opt(p,s,3),ovh=Opt(p,s,4),
             gw=Opt(p,s,5)*c.Sz,gp=Opt(p,s,6),pw=Opt(p,s,7); int posts=CountOpt(p,s);
      // Main eaves height is two storeys, e.g. mH=3 gives g=6.
      double g=2*mH;
      c.M.Lofts.Add(Prism(RectPts(0,0,w,dp,0),0,g,0,1));
      Hip(c,0,0,w,dp,g,pitch,ovh,2,0);
      if(gw>0.5){ // garage wing
        // gx flushes the garage's right side with the house's right wall; gy puts its front face
        // at -dp/2-gp. Example dp=12, gp=2: gl=2+6=8, gy=-6-2+4=-4, so the garage runs from y=-8
        // to y=0.
        double gx=w/2-gw/2, gl=gp+Math.Min(dp*0.5,6), gy=-dp/2-gp+gl/2;
        c.M.Lofts.Add(Prism(RectPts(gx,gy,gw,gl,0),0,mH+0.6,0,1));
        Gable(c,gx,gy,gw,gl,mH+0.6,pitch,ovh,true,2,0);
        // The 7-deep drive is centred 3.5 in front of the garage face, so it starts exactly at
        // that face.
        c.M.Lofts.Add(Prism(RectPts(gx,-dp/2-gp-3.5,gw*0.85,7,0),-0.05,0.1,2,0));
      }
      // Entry width is capped at 4.5, e.g. w=14 gives min(4.5,3.5)=3.5.
      double ex=-w*0.12, ew=Math.Min(4.5,w*0.25); // front entry gable
      c.M.Lofts.Add(Prism(RectPts(ex,-dp/2-0.6,ew,1.4,0),0,g,0,1));
      // The entry gable roof is 8 degrees steeper than the main roof.
      Gable(c,ex,-dp/2-0.6-1.2,ew,3.8,g,pitch+8,ovh,true,2,0);
      // The entry block spans y=-dp/2-1.3 to -dp/2+0.1, so this 0.1-thick panel at -dp/2-1.32 sits
      // just outside its front face.
      c.M.Lofts.Add(Prism(RectPts(ex,-dp/2-1.32,ew*0.45,0.1,0),mH+0.3,g-0.3,1,2));
      c.M.Lofts.Add(Prism(RectPts(ex,-dp/2-2.2,ew*0.8,1.6,0),-0.05,0.3,2,0));
      if(pw>0.3){ // porch
        // py=dp/2+pw/2 puts the porch's inner edge on the rear wall.
        double pl=w*0.45, py=dp/2+pw/2;
        c.M.Lofts.Add(Prism(RectPts(-w*0.1,py,pl,pw,0),-0.05,0.4,2,0));
        // The shed roof rises from mH-0.2 to mH+0.3*pw across the porch depth.
        Shed(c,-w*0.1,py,pl,pw,mH-0.2,mH+pw*0.3,0.3,3,2);
        // Posts line the porch's outer edge, inset 0.3 from each end, and stop at the lower shed
        // height.
        if(p.OSkin) Posts(c,-w*0.1-pl/2+0.3,dp/2+pw-0.3,-w*0.1+pl/2-0.3,dp/2+pw-0.3,posts,0.4,mH-0.2);
      }
      c.M.StageNames=new[]{"GROUND","WALLS","ROOFS"};
    }

    // ================= Villa — modern box stack =================
    static void VillaModern(Ctx c) {
      var p=c.P; var s=c.S;
      // Options 6 and 7 feed pw and over respectively; only w, d and f are scaled.
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,
             f=Opt(p,s,2)*c.Hz,off=Opt(p,s,3),lw=Opt(p,s,4),poolW=Opt(p,s,5),over=Opt(p,s,7),pw=Opt(p,s,6);
      int posts=CountOpt(p,s);
      // ground box
      c.M.Lofts.Add(Prism(RectPts(0,0,w,d*0.6,0),0,f,1,1));
      // entry gallery
      c.M.Lofts.Add(Prism(RectPts(-w/2+w*0.15,0,w*0.3,d*0.6,0),0,f,0,1));
      // slab
      c.M.Lofts.Add(Prism(RectPts(0,0,w+2*over,d*0.6+2*over,0),f,f+0.35,0,2));
      // upper box (offset one way)
      double dx=off-w*0.10, U=w*0.62, V=d*0.50, y=d*0.6/2-V/2+lw;
      // The upper box sits on the slab top (f+0.35). With lw=0 its rear face aligns with the
      // ground box rear at d*0.3; e.g. d=20, V=10 gives y=6-5=1.
      c.M.Lofts.Add(Prism(RectPts(dx,y,U,V,0),f+0.35,2*f+0.35,0,1));
      // The upper roof slab overhangs by only 60% of the lower slab's overhang.
      c.M.Lofts.Add(Prism(RectPts(dx,y,U+2*over*0.6,V+2*over*0.6,0),2*f+0.35,2*f+0.65,0,2));
      // A 0.1-deep band on the upper box's rear face forms the ribbon window.
      c.M.Lofts.Add(Prism(RectPts(dx,y+V/2-0.05,U*0.8,0.1,0),f+0.5,2*f+0.2,1,2)); // horizontal window
      // Unlike other builders, posts are skipped when the count is zero.
      if(p.OSkin && posts>0) Posts(c,dx-U/2+1,y+V/2-1,dx+U/2-1,y+V/2-1,posts,0,f+0.35);
      // garden wall
      c.M.Lofts.Add(Prism(RectPts(0,d*0.3+d*0.2,w+2.0,d*0.4,0),-0.05,0.12,2,0));
      // pool
      Pool(c,w*0.1,d*0.3+d*0.3,poolW,pw,0);
      // lawn
      c.M.Lofts.Add(Prism(RectPts(-w*0.1,-d*0.3-2.2,w*0.5,3.2,0),0,0.1,3,0));
      // The rail sits 1.05 above the upper roof top (2f+0.65), along its overhanging rear edge.
      if(p.OSkin) Rail(c,dx-U/2,y+V/2+over*0.6,dx+U/2,y+V/2+over*0.6,2*f+1.7);
      c.M.StageNames=new[]{"GARDEN","PAVILION","UPPER BOX"};
    }

    // ================= Villa — cantilevered bars =================
    static void VillaCantilever(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,gap=Opt(p,s,3),twist=Opt(p,s,4)*Math.PI/180,
             cant=Opt(p,s,5)/100,pw=Opt(p,s,6),over=Opt(p,s,7); int n=CountOpt(p,s);
      // Each bar rises by f plus the 0.4 roof slab laid on it.
      for(int i=0;i<n;i++){
        double z0=i*(f+0.4),z1=z0+f;
        // Rotations are symmetric about the middle bar, e.g. n=3, twist 10° gives -10°, 0°, +10°.
        double tw=twist*(i-(n-1)/2.0);
        // Bars are not shifted in x; each steps gap further along y.
        double px=0, py=gap*i;
        c.M.Lofts.Add(Prism(RectPts(px,py,w,d,tw),z0,z1,0,1));
        // cantilevered end bar protruding
        double ex=px-Math.Sin(tw)*(d/2+0.02), ey=py+Math.Cos(tw)*(d/2+0.02);
        c.M.Lofts.Add(Prism(RectPts(ex,ey,w*cant,0.12,tw),z0+0.1,z1-0.1,1,2));
        c.M.Lofts.Add(Prism(RectPts(px,py,w+2*over,d+2*over,tw),z1,z1+0.4,0,2));
        if(p.OSkin && i<n-1){ // connecting pergola rail
          // (px1,py1) is the half-width vector along the rotated bar axis and (nx,ny) reaches the
          // slab edge, so the rail spans the rotated overhang.
          double px1=Math.Cos(tw)*(w/2), py1=Math.Sin(tw)*(w/2);
          double nx=-Math.Sin(tw)*(d/2+over), ny=Math.Cos(tw)*(d/2+over);
          Rail(c,px-px1+nx,py-py1+ny,px+px1+nx,py+py1+ny,z1+1.5);
        }
      }
      // garden + pool + ground
      c.M.Lofts.Add(Prism(RectPts(0,-d/2-4,w*1.1,8,0),-0.05,0.1,2,0));
      // The pool is centred on the front garden slab.
      Pool(c,0,-d/2-4,pw,4,0);
      c.M.StageNames=new[]{"DECK","BARS","ROOFS"};
    }

    // ================= Villa — Mediterranean =================
    static void VillaMediterranean(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,pitch=Opt(p,s,3),gallery=Opt(p,s,4),
             courtyardW=Opt(p,s,5)*c.Sz,wingW=Opt(p,s,6),pw=Opt(p,s,7); int posts=CountOpt(p,s);
      // Main block is two storeys tall.
      double h=2*f;
      // main block
      double bd=d*0.55,bw=w*0.7;
      c.M.Lofts.Add(Prism(RectPts(0,0,bw,bd,0),0,h,0,1));
      // gallery serves as the overhang of the hip roofs and the loggia shed.
      Hip(c,0,0,bw,bd,h,pitch,gallery,2,0);
      // loggia
      double lg=3.2,lgd=bd/2+lg/2;
      c.M.Lofts.Add(Prism(RectPts(0,lgd,bw,lg,0),-0.05,0.3,2,0));
      Shed(c,0,lgd,bw,lg,f+0.4,f+0.4+lg*0.4,gallery,3,2);
      // One more post than the count is used along the loggia.
      if(p.OSkin) Posts(c,-bw/2+0.5,bd/2+lg-0.4,bw/2-0.5,bd/2+lg-0.4,posts+1,0.3,f+0.4);
      // yard wings flanking
      if(courtyardW>0.5){
        // Wing depth along x is capped at 7; the wings project forward by the scaled courtyardW.
        double wd=Math.Min(bd*0.6,7),wt=courtyardW;
        foreach(int side in new[]{-1,1}){
          // side -1 and 1 flush a wing against each end of the block's front face.
          double wxx=side*(bw/2-wd/2), wy=-bd/2-wt/2;
          c.M.Lofts.Add(Prism(RectPts(wxx,wy,wd,wt,0),0,f+0.3,0,1));
          Hip(c,wxx,wy,wd,wt,f+0.3,pitch,gallery,2,0);
        }
        // The paving fills the gap between the two wings, using the same min(bd*0.6,7) depth.
        c.M.Lofts.Add(Prism(RectPts(0,-bd/2-wt/2,bw-2*Math.Min(bd*0.6,7),wt,0),-0.05,0.08,2,0));
        c.M.Revolves.Add(Frustum(0,-bd/2-wt/2,0.05,0.6,2.2,2.2,3,0)); // feature
      }
      // corner tower
      if(wingW>0.5){
        // The tower is inset 1 from the block's front-right corner and rises three storeys.
        double x=bw/2-wingW/2-1, yy=-bd/2+wingW/2+1;
        c.M.Lofts.Add(Prism(RectPts(x,yy,wingW,wingW,0),0,3*f,0,1));
        Hip(c,x,yy,wingW,wingW,3*f,pitch+5,gallery,2,0);
      }
      // bougainvillea wall + pool
      c.M.Lofts.Add(Prism(RectPts(0,bd/2+lg+d*0.2,w,d*0.4,0),-0.05,0.1,2,0));
      // The pool is centred pw*0.3 beyond a 2 margin behind the loggia, with width capped at 5.5.
      Pool(c,0,bd/2+lg+2+pw/2-pw*0.2,Math.Min(pw,5.5),pw,0);
      c.M.StageNames=new[]{"GARDEN","WALLS","ROOFS"};
    }

    // ================= Villa — Courtyard =================
    static void VillaCourtyard(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,wd=Opt(p,s,3),hd=Opt(p,s,4),
             pw=Opt(p,s,5),over=Opt(p,s,6),psz=Opt(p,s,7); int posts=CountOpt(p,s);
      // ground wings
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+wd/2,w,wd,0),0,f,0,1));
      c.M.Lofts.Add(Prism(RectPts(0, d/2-wd/2,w,wd,0),0,f,0,1));
      // Side wings are d-2*wd long so they fit between the front and back wings.
      c.M.Lofts.Add(Prism(RectPts(-w/2+wd/2,0,wd,d-2*wd,0),0,f,0,1));
      c.M.Lofts.Add(Prism(RectPts( w/2-wd/2,0,wd,d-2*wd,0),0,f,0,1));
      // Roof slabs add 0.8 to the wing footprint (0.4 per side) except along the side wings'
      // length.
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+wd/2,w+0.8,wd+0.8,0),f,f+0.35,0,2));
      c.M.Lofts.Add(Prism(RectPts(0, d/2-wd/2,w+0.8,wd+0.8,0),f,f+0.35,0,2));
      c.M.Lofts.Add(Prism(RectPts(-w/2+wd/2,0,wd+0.8,d-2*wd,0),f,f+0.35,0,2));
      c.M.Lofts.Add(Prism(RectPts( w/2-wd/2,0,wd+0.8,d-2*wd,0),f,f+0.35,0,2));
      // A glazed strip of width over runs through the front wing from just above ground to 0.3
      // below the roof.
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+wd/2,over,wd+0.2,0),0.05,f-0.3,1,2));
      // second-floor wings
      c.M.Lofts.Add(Prism(RectPts(w/2-psz/2, d/2-psz/2,psz,psz,0),f+0.35,2*f+0.35,0,1));
      c.M.Lofts.Add(Prism(RectPts(w/2-psz/2, d/2-psz/2,psz+0.8,psz+0.8,0),2*f+0.35,2*f+0.7,0,2));
      // roof overhang on four sides
      double rw=w-2*wd,rd=d-2*wd;
      // Four hd-wide overhang bands line the court just below the wing roofs; the side bands are
      // shortened by 2*hd to fit between the others.
      c.M.Lofts.Add(Prism(RectPts(0,-rd/2+hd/2,rw,hd,0),f-0.3,f-0.05,0,2));
      c.M.Lofts.Add(Prism(RectPts(0, rd/2-hd/2,rw,hd,0),f-0.3,f-0.05,0,2));
      c.M.Lofts.Add(Prism(RectPts(-rw/2+hd/2,0,hd,rd-2*hd,0),f-0.3,f-0.05,0,2));
      c.M.Lofts.Add(Prism(RectPts( rw/2-hd/2,0,hd,rd-2*hd,0),f-0.3,f-0.05,0,2));
      c.M.Lofts.Add(Prism(RectPts(0,0,rw-2*hd,rd-2*hd,0),-0.05,0.12,2,0)); // courtyard floor
      // Pool length is capped at rd-2*hd-3, leaving 1.5 on each side of the court floor.
      Pool(c,0,0,pw,Math.Min(pw*0.35,rd-2*hd-3),0);
      if(p.OSkin){ double x0=-rw/2+hd,x1=rw/2-hd,y0=-rd/2+hd,y1=rd/2-hd;
        Posts(c,x0,y0,x1,y0,posts,0,f-0.3); Posts(c,x0,y1,x1,y1,posts,0,f-0.3);
        // Side rows use one post fewer but never fewer than 2; all four rows start at the
        // overhang's inner corners.
        Posts(c,x0,y0,x0,y1,Math.Max(2,posts-1),0,f-0.3); Posts(c,x1,y0,x1,y1,Math.Max(2,posts-1),0,f-0.3); }
      c.M.StageNames=new[]{"COURT","WINGS","ROOFS"};
    }

    // ================= Villa — Glass pavilion =================
    static void VillaGlassPavilion(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,pos=Opt(p,s,3),co=Opt(p,s,4),
             pbase=Opt(p,s,5),pw=Opt(p,s,6),slab=Opt(p,s,7); int posts=CountOpt(p,s);
      // The glass core is inset pos from each side of the roof footprint.
      double cw=w-2*pos, cd=d-2*pos;
      // concrete base + canopy slab
      c.M.Lofts.Add(Prism(RectPts(0,0,w+2,d+2,0),-0.05,pbase,2,0));
      // The core starts 0.05 up, inside the base, and tops out at the roof underside pbase+f.
      c.M.Lofts.Add(Prism(RectPts(0,0,cw,cd,0),0.05,pbase+f,0,1));
      c.M.Lofts.Add(Prism(RectPts(-cw*0.15,0,co,cd*0.45,0),pbase,pbase+f,0,1));
      // The roof slab covers the full w by d, overhanging the core by pos.
      c.M.Lofts.Add(Prism(RectPts(0,0,w,d,0),pbase+f,pbase+f+0.4,0,2));
      // glass panels (thin, inset posts act as mullions)
      if(p.OSkin){ Posts(c,-cw/2+0.6,-cd/2-pos*0.4,cw/2-0.6,-cd/2-pos*0.4,posts,pbase,pbase+f);
                   Posts(c,-cw/2+0.6, cd/2+pos*0.4,cw/2-0.6, cd/2+pos*0.4,posts,pbase,pbase+f); }
      // terrace slab in front
      if(slab>0.3){ c.M.Lofts.Add(Prism(RectPts(0,d/2+1+slab/2,w*0.9,slab,0),-0.05,pbase*0.7+0.05,2,0)); }
      // terrace + pool
      Pool(c,w*0.1,d/2+1+slab+3,pw,4.5,0);
      c.M.StageNames=new[]{"PODIUM","GLASS","ROOF"};
    }

    // ================= Villa — Hillside terraces + cascade pools =================
    static void VillaHillside(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,over=Opt(p,s,4),drop=Opt(p,s,3),
             poolW=Opt(p,s,5),masW=Opt(p,s,6),slope=Opt(p,s,7)/100.0; int levels=CountOpt(p,s);
      for(int i=0;i<levels;i++){
        // Each level rises f+0.4 and moves drop along y.
        double z0=i*(f+0.4), z1=z0+f, yy=i*drop;
        // Levels narrow by 2 each, e.g. w=20 with 4 levels gives 20, 18, 16, 14.
        double ww=w-i*2.0;
        c.M.Lofts.Add(Prism(RectPts(0,yy,ww,d,0),z0,z1,0,1));
        // slope is option 7 as a fraction, setting the glazing strip's share of level width.
        c.M.Lofts.Add(Prism(RectPts(0,yy-d/2+0.06,ww*slope,0.12,0),z0+0.1,z1-0.1,1,2)); // front glazing strip
        // Centre shifted -over/2 with depth d+over makes the roof overhang only the front, flush
        // at the back.
        c.M.Lofts.Add(Prism(RectPts(0,yy-over/2,ww+2*over,d+over,0),z1,z1+0.4,0,2));
        if(i<levels-1){ // garden terrace between levels
          // Intermediate levels get a terrace strip sized to the drop; the top level gets a roof
          // garden inset 0.5 per side.
          c.M.Lofts.Add(Prism(RectPts(0,yy-d/2+drop/2+0.2,ww-2.6,drop-0.4,0),z1+0.4,z1+0.75,2,0));
        } else {
          c.M.Lofts.Add(Prism(RectPts(0,yy,ww-1,d-1,0),z1+0.4,z1+0.7,2,0));
        }
        // two side walls on each level
        if(masW>0.1){ c.M.Lofts.Add(Prism(RectPts(-ww/2-masW/2,yy,masW,d,0),z0-0.3,z1+0.4,0,1));
                      c.M.Lofts.Add(Prism(RectPts( ww/2+masW/2,yy,masW,d,0),z0-0.3,z1+0.4,0,1)); }
        // pergola rail between levels
        if(p.OSkin && i>0) Rail(c,-ww/2,yy-d/2-over+0.2,ww/2,yy-d/2-over+0.2,z0+1.1);
      }
      // lawn + pool in front
      c.M.Lofts.Add(Prism(RectPts(0,-d/2-4.5,w,9,0),-0.05,0.1,2,0));
      // The pool is centred on the 9-deep front lawn.
      Pool(c,0,-d/2-4.5,poolW,4.5,0);
      c.M.StageNames=new[]{"TERRACE","FLOORS","ROOF GARDENS"};
    }

    // ================= Villa — Tropical cluster =================
    static void VillaTropical(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,pitch=Opt(p,s,3),over=Opt(p,s,4),
             livW=Opt(p,s,5)*c.Sz,cook=Opt(p,s,6)*c.Sz,pw=Opt(p,s,7); int posts=CountOpt(p,s);
      // lawn + pool
      c.M.Lofts.Add(Prism(RectPts(0,0,w,d,0),-0.08,0.02,2,0));
      Pool(c,0,0,w*0.7,pw,0);
      // single cottage helper
      Action<double,double,double,double,int> cottage=(cx,cy,W,storeys,stage)=>{
        // Height is storeys times scaled floor height; both wall prisms start on the 0.5 plinth
        // top.
        double H=storeys*f;
        c.M.Lofts.Add(Prism(RectPts(cx,cy,W+1.5,W*0.8+1.5,0),-0.05,0.5,2,0));
        c.M.Lofts.Add(Prism(RectPts(cx,cy,W*0.5,W*0.4,0),0.5,H,0,1));
        c.M.Lofts.Add(Prism(RectPts(cx,cy,W,W*0.8,0),0.5,H,1,1));
        c.M.Lofts.Add(Prism(RectPts(cx,cy,W+2*over,W*0.8+2*over,0),H,H+0.3,0,2));
        Hip(c,cx,cy,W,W*0.8,H+0.3,pitch,over,2,0);
        // Long sides get one more post than short sides; posts stand on the shell corners.
        if(p.OSkin){ Posts(c,cx-W/2,cy-W*0.4,cx+W/2,cy-W*0.4,posts+1,0.5,H);
                     Posts(c,cx-W/2,cy+W*0.4,cx+W/2,cy+W*0.4,posts+1,0.5,H);
                     Posts(c,cx-W/2,cy-W*0.4,cx-W/2,cy+W*0.4,posts,0.5,H);
                     Posts(c,cx+W/2,cy-W*0.4,cx+W/2,cy+W*0.4,posts,0.5,H); }
      };
      // Living cottage sits in the front-left corner with a 1 margin; two one-storey cook cottages
      // take the right front and right back corners.
      cottage(-w/2+livW/2+1, -d/2+livW*0.4+1, livW, 2, 1);
      cottage( w/2-cook/2-1,  -d/2+cook*0.4+1, cook, 1, 1);
      cottage( w/2-cook/2-1,   d/2-cook*0.4-1, cook, 1, 1);
      // boat house at pool water's edge
      double bho=Math.Min(cook*0.8,pw*1.6);
      cottage(-w*0.1,pw/2+bho*0.1,bho,1,2);
      c.M.StageNames=new[]{"DECK & POOL","PAVILIONS","ROOFS"};
    }

    // ================= Villa — Desert modernist =================
    static void VillaDesert(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,sd=Opt(p,s,3),
             cw=Opt(p,s,4),railH=Opt(p,s,5),tw=Opt(p,s,6),pw=Opt(p,s,7); int posts=CountOpt(p,s);
      // sw is the depth of the back and front wall bands around the cw-wide court.
      double sw=(d-cw)/2; // side wing depth
      // ground walls
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+sw/2,w,sw,0),0,f,0,1)); // back
      // Left and right front blocks are each (w-cw)/2 wide, flush to the outer walls.
      c.M.Lofts.Add(Prism(RectPts(-w/2+(w-cw)/4, d/2-sw/2,(w-cw)/2,sw,0),0,f,0,1)); // left
      c.M.Lofts.Add(Prism(RectPts( w/2-(w-cw)/4, d/2-sw/2,(w-cw)/2,sw,0),0,f,0,1)); // right
      c.M.Lofts.Add(Prism(RectPts(-w/2+(w-cw)/4, 0,(w-cw)/2,cw+0.2,0),0,f,0,1)); // left court wall
      // perforated court wall (three light slits)
      for(int i=0;i<3;i++) c.M.Lofts.Add(Prism(RectPts(w/2-(w-cw)/4-3+i*3, d/2-sd/2, 2.2,sd+0.1,0),0.3,f-0.5,1,2));
      // roof plane
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+sw/2,w+0.5,sw+0.5,0),f,f+0.4,0,2));
      // Each roof plate adds 0.5 to its wall footprint.
      c.M.Lofts.Add(Prism(RectPts(-w/2+(w-cw)/4, d/2-sw/2,(w-cw)/2+0.5,sw+0.5,0),f,f+0.4,0,2));
      c.M.Lofts.Add(Prism(RectPts( w/2-(w-cw)/4, d/2-sw/2,(w-cw)/2+0.5,sw+0.5,0),f,f+0.4,0,2));
      c.M.Lofts.Add(Prism(RectPts(-w/2+(w-cw)/4, 0,(w-cw)/2+0.5,cw+0.7,0),f,f+0.4,0,2));
      // court floor
      double poolX=-w/2+(w-cw)/2+cw/2, poolY=0;
      c.M.Lofts.Add(Prism(RectPts(poolX,poolY,cw,cw,0),-0.05,0.1,2,0));
      if(p.OSkin){ double hs=cw*0.45; // railings + trellis
        Posts(c,poolX-hs,poolY-hs,poolX+hs,poolY-hs,posts,0,railH);
        Posts(c,poolX-hs,poolY+hs,poolX+hs,poolY+hs,posts,0,railH);
        Rail(c,poolX-hs,poolY-hs,poolX+hs,poolY-hs,railH+0.15);
        Rail(c,poolX-hs,poolY+hs,poolX+hs,poolY+hs,railH+0.15);
        // r from 0 to 12 lays 13 trellis rails evenly across the court, 0.2 above the railing
        // tops.
        for(int r=0;r<=12;r++) Rail(c,poolX-hs+2*hs*r/12.0,poolY-hs,poolX-hs+2*hs*r/12.0,poolY+hs,railH+0.35);
      } else { c.M.Lofts.Add(Prism(RectPts(poolX,poolY,cw*0.9,0.6,0),railH,railH+0.25,0,2)); }
      // A 6 by 6 tower of height tw sits on the roof, centred 3.5 in from the back-left corner.
      if(tw>0.5){ c.M.Lofts.Add(Prism(RectPts(-w/2+3.5,-d/2+3.5,6,6,0),f,f+tw,0,1)); } // roof tower
      // landscape + pool
      c.M.Lofts.Add(Prism(RectPts(0,d/2+5,w*0.9,10,0),-0.05,0.08,2,0));
      // The pool overlaps the landscape slab, 0.5 nearer the house.
      Pool(c,w*0.1,d/2+4.5,pw,4,0);
      c.M.StageNames=new[]{"COURT & POOL","WALLS","CANOPY"};
    }

    // ================= Palace Classical =================
    static void Balustrade(Ctx c,double x0,double y0,double x1,double y1,double z,int perBay,double bay){
      // Post count is bays times posts per bay, at least 2 and at most 60; e.g. length 20, bay 4,
      // perBay 3 gives 15, while perBay 0 counts as 1 and gives 5.
      Rail(c,x0,y0,x1,y1,z+1.0); double len=Math.Sqrt((x1-x0)*(x1-x0)+(y1-y0)*(y1-y0));
      int n=Math.Max(2,(int)Math.Round(len/bay*Math.Max(1,perBay))); Posts(c,x0,y0,x1,y1,Math.Min(n,60),z,z+1.0); }
    static void PalaceClassical(Ctx c) {
      var p=c.P; var s=c.S;
      double w=Opt(p,s,0)*c.Sz,d=Opt(p,s,1)*c.Sz,f=Opt(p,s,2)*c.Hz,
             wingW=Opt(p,s,3), pitch=Opt(p,s,4), dome=Opt(p,s,5), cols=Opt(p,s,6), pilH=Opt(p,s,7); int posts=CountOpt(p,s);
      // The body takes the rear 40% of the depth and rises three storeys.
      double bod=d*0.4, bodD=bod, bh=3*f;
      // body
      c.M.Lofts.Add(Prism(RectPts(0,d/2-bodD/2,w,bod,0),0,bh,0,1));
      Hip(c,0,d/2-bodD/2,w,bod,bh,pitch,0.6,2,0);
      // linear extension
      double les=Math.Max(w*0.2,18);
      // Shifting the centre 1.5 forward while adding 3 to depth keeps the rear face flush and
      // projects 3 forward.
      double les_y=d/2-bodD/2-1.5;
      c.M.Lofts.Add(Prism(RectPts(0,les_y,les,bod+3,0),0,bh+pilH,0,1));
      Hip(c,0,les_y,les,bod+3,bh+pilH,pitch,0.6,2,0);
      // drum dome
      if(dome>1){
        // The dome starts 1 above the extension roof, with the drum frustum running from 0.5 below
        // to that height.
        Dome(c,0, les_y,dome/2,bh+pilH+1,dome*0.32,0,2,2);
        c.M.Revolves.Add(Frustum(0,les_y,bh+pilH-0.5,bh+pilH+1,dome/2+0.8,dome/2+0.8,0,2));
      }
      // upper gable porch facing back
      double porch=les*0.8,py=d/2-bodD-1.5-3,pr=2*f+0.2;
      c.M.Lofts.Add(Prism(RectPts(0,py,porch,6,0),pr,pr+1.4,0,2));
      Gable(c,0,py,porch,6,pr+1.4,22,0.3,false,2,0);
      // The column count is option 6 truncated to an integer.
      if(p.OSkin) Posts(c,-porch/2+1.2,py-2.4,porch/2-1.2,py-2.4,(int)cols,f*0.6,pr);
      c.M.Lofts.Add(Prism(RectPts(0,py-1,porch+4,8,0),-0.05,f*0.6,0,1));
      // wings, south portion
      double wingL=d-bodD;
      foreach(int sign in new[]{-1,1}){
        double wx=sign*(w/2-wingW/2), wy=-d/2+wingL/2;
        c.M.Lofts.Add(Prism(RectPts(wx,wy,wingW,wingL,0),0,2*f,0,1));
        Hip(c,wx,wy,wingW,wingL,2*f,pitch,0.6,2,0);
        // Each wing ends in a taller square pavilion 1.5 wider than the wing, its roof 10 degrees
        // steeper.
        c.M.Lofts.Add(Prism(RectPts(wx,-d/2+wingW/2,wingW+1.5,wingW+1.5,0),0,2*f+pilH,0,1));
        Hip(c,wx,-d/2+wingW/2,wingW+1.5,wingW+1.5,2*f+pilH,pitch+10,0.6,2,0);
        // The balustrade runs along each wing's inner face on its roof line.
        if(p.OSkin) Balustrade(c,wx-sign*wingW/2,-d/2+wingW+1,wx-sign*wingW/2,d/2-bodD,2*f,posts,4);
      }
      // The front balustrades on the body stop 3 short of the extension on each side.
      if(p.OSkin) Balustrade(c,-w/2+wingW,d/2-bodD-0.3,-les/2-3,d/2-bodD-0.3,bh,posts,4);
      if(p.OSkin) Balustrade(c,les/2+3,d/2-bodD-0.3,w/2-wingW,d/2-bodD-0.3,bh,posts,4);
      // courtyard floor panel
      c.M.Lofts.Add(Prism(RectPts(0,-d/2+wingL/2+2,w-2*wingW-2,wingL-6,0),-0.05,0.08,2,0));
      c.M.StageNames=new[]{"COURT","BODY & WINGS","ROOFS & DOME"};
    }
  }
}
