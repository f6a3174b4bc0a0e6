/*
 * Builds a closed, triangulated solid over a set of planar profile loops, plus a few Clipper-based
 * polygon helpers. Shell runs ShellCore, which rotates the loops into a grid frame, unions them
 * and cuts them with a square grid whose cell size grows until the cell count fits maxCells. Full
 * cells become quads and partial cells are ear-clipped, with SafeTriangulate subdividing pieces
 * that keep holes. Triangle corners are welded on a 0.001 lattice and rotated back, and
 * RepairTJunctions splits triangles at boundary vertices lying on other triangles' edges. The top
 * takes heights from top, the bottom from bottom or thickness, and side quads close the boundary.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
namespace RevitParametricFacade.Core
{
public static class HeightField
{
 public static Mesh3 Shell(List<List<Pt2>> loops, Func<double,double,double> top, Func<double,double,double> bottom, double thickness, double cell, double angleRad, int maxCells, bool crossCells=false, double minCell=0.05) {
  // ShellCore runs inside BigStack.Run unless BigStack.On is already set, so nested calls run
  // directly instead of being wrapped again.
  if(!BigStack.On) return BigStack.Run(()=>ShellCore(loops,top,bottom,thickness,cell,angleRad,maxCells,crossCells,minCell));
  return ShellCore(loops,top,bottom,thickness,cell,angleRad,maxCells,crossCells,minCell);
 }
 static Mesh3 ShellCore(List<List<Pt2>> loops, Func<double,double,double> top, Func<double,double,double> bottom, double thickness, double cell, double angleRad, int maxCells, bool crossCells, double minCell) {
  var mesh=new Mesh3(); if(loops==null||loops.Count==0)return mesh;
  // Points are mapped into the grid frame by (x cos + y sin, −x sin + y cos), and Add maps them
  // back with the inverse rotation.
  double ca2=Math.Cos(angleRad),sa2=Math.Sin(angleRad);
  PathsD subj=new PathsD();
  double raMinX=double.MaxValue,raMinY=double.MaxValue,raMaxX=double.MinValue,raMaxY=double.MinValue;
  // Loops with fewer than three points are skipped; the bounding box is measured in the rotated
  // frame.
  foreach(var l in loops){if(l.Count<3)continue;var p=new PathD(l.Count);foreach(var q in l){double rx2=q.X*ca2+q.Y*sa2,ry2=-q.X*sa2+q.Y*ca2;p.Add(new PointD(rx2,ry2));raMinX=Math.Min(raMinX,rx2);raMaxX=Math.Max(raMaxX,rx2);raMinY=Math.Min(raMinY,ry2);raMaxY=Math.Max(raMaxY,ry2);} subj.Add(p);}
  if(subj.Count==0)return mesh;
  // dissolve overlapping profiles into non-overlapping regions so shared
  // boundaries do not produce double cells and duplicate faces
  subj=Clipper.Union(subj,FillRule.NonZero);
  // rotated bbox; choose cell size so grid stays under maxCells
  double gw=raMaxX-raMinX,gh=raMaxY-raMinY; cell=Math.Max(minCell,cell);
  while((gw/cell+1)*(gh/cell+1)>maxCells) cell*=1.15;
  // Example: gw=10, gh=5, cell=0.5, maxCells=100 gives 231 cells; four ×1.15 steps later
  // cell≈0.874 gives about 84. The grid minimum is then floored to a multiple of cell, so
  // raMinX=1.3 with cell 0.5 starts at 1.0.
  double minX=Math.Floor(raMinX/cell)*cell,minY=Math.Floor(raMinY/cell)*cell;
  // recompute grid extent from (cell-aligned) min so max covers max
  double gw2=raMaxX-minX,gh2=raMaxY-minY;
  // The 1e-9 tolerance keeps an exact multiple of cell from adding an extra column or row.
  int nx=Math.Max(1,(int)Math.Ceiling(gw2/cell-1e-9)),ny=Math.Max(1,(int)Math.Ceiling(gh2/cell-1e-9));
  // vertex welding: quantize to 0.001 and snap to already-seen vertices in
  // neighbouring quanta so near-coincident corners merge
  var index=new Dictionary<long,int>(LongKey.Instance); var verts=new List<Pt2>();
  // The key packs the first quantum into the high 32 bits; the uint cast keeps a negative second
  // quantum to its low 32 bits.
  Func<long,long,long> K=(a,b)=>(a<<32)^(uint)b;
  // Lookup uses the grid-frame coordinates quantized to 0.001 and returns the first hit in the 3×3
  // neighbourhood, not the nearest. Example: u=1.0004 (1000) merges with a stored 1.0011 (1001).
  // Only the exact quantum is stored for a new vertex, which is kept in world coordinates.
  Func<double,double,int> Add=(u,v)=>{
   long qa=(long)Math.Round(u*1000),qb=(long)Math.Round(v*1000);
   for(long da=-1;da<=1;da++)for(long db=-1;db<=1;db++){ int f1; if(index.TryGetValue(K(qa+da,qb+db),out f1))return f1;}
   int i= verts.Count; index[K(qa,qb)]=i; verts.Add(new Pt2(u*ca2-v*sa2,u*sa2+v*ca2)); return i;
  };
  var tris=new List<int[]>();
  // bin the profiles by grid cell they could touch
  List<int>[] cellPaths=null;
  // Binning pays off only with more than four paths; otherwise every cell clips against all of
  // subj. Each path's box is widened by one cell on every side.
  if(subj.Count>4)
  {
   cellPaths=new List<int>[nx*ny];
   for(int pi=0;pi<subj.Count;pi++){
    double pminX=double.MaxValue,pminY=double.MaxValue,pmaxX=double.MinValue,pmaxY=double.MinValue;
    foreach(var q in subj[pi]){pminX=Math.Min(pminX,q.x);pmaxX=Math.Max(pmaxX,q.x);pminY=Math.Min(pminY,q.y);pmaxY=Math.Max(pmaxY,q.y);}
    int i0=Math.Max(0,(int)Math.Floor((pminX-minX)/cell)-1),i1=Math.Min(nx-1,(int)Math.Floor((pmaxX-minX)/cell)+1);
    int j0=Math.Max(0,(int)Math.Floor((pminY-minY)/cell)-1),j1=Math.Min(ny-1,(int)Math.Floor((pmaxY-minY)/cell)+1);
    // The index i*ny+j must match the ii*ny+jj lookup in the cell loop.
    for(int i=i0;i<=i1;i++)for(int j=j0;j<=j1;j++){ int q=i*ny+j; if(cellPaths[q]==null)cellPaths[q]=new List<int>(2); cellPaths[q].Add(pi);}
   }
  }
  for(int ii=0;ii<nx;ii++)for(int jj=0;jj<ny;jj++){
   // The last column and row are clipped to the true maximum, so they can be narrower than cell;
   // slivers under 1e-6 are skipped.
   double x0=minX+ii*cell,x1=Math.Min(raMaxX,x0+cell),y0=minY+jj*cell,y1=Math.Min(raMaxY,y0+cell);
   if(x1-x0<1e-6||y1-y0<1e-6)continue;
   PathsD subset=subj;
   if(cellPaths!=null)
   {
    var sp=cellPaths[ii*ny+jj]; if(sp==null) continue; // empty cell
    subset=new PathsD(sp.Count); foreach(int s in sp)subset.Add(subj[s]);
   }
   PathsD cellR=new PathsD{ new PathD{ new PointD(x0,y0),new PointD(x1,y0),new PointD(x1,y1),new PointD(x0,y1)} };
   // The intersection uses 6 decimal places of precision.
   PathsD clip=Clipper.Intersect(subset,cellR,FillRule.EvenOdd,6);
   if(clip==null||clip.Count==0)continue;
   // A cell counts as fully covered when the clip is one 4-point path whose area matches the cell
   // area within 1e-9.
   bool wholeCell = clip.Count==1 && clip[0].Count==4 && Math.Abs(Clipper.Area(clip[0])-(x1-x0)*(y1-y0))<1e-9;
   if(wholeCell){
    // The corners run (x0,y0)→(x1,y0)→(x1,y1), which is counter-clockwise, and a rotation keeps
    // that. This matches the cr>0 orientation used for clipped triangles.
    int a=Add(x0,y0),b=Add(x1,y0),c=Add(x1,y1),d=Add(x0,y1);
    if(crossCells){ int ce2=Add((x0+x1)/2,(y0+y1)/2); tris.Add(new[]{a,b,ce2});tris.Add(new[]{b,c,ce2});tris.Add(new[]{c,d,ce2});tris.Add(new[]{d,a,ce2}); }
    else { tris.Add(new[]{a,b,c});tris.Add(new[]{a,c,d}); }
    continue;
   }
   List<PathsD> pieces;
   if(crossCells)
   {
    // split the clipped cell into four triangles around the cell centre
    double mx=(x0+x1)/2,my=(y0+y1)/2;
    // Each snippet is one cell side; with the centre it forms one of four triangles, so the pieces
    // share the centre point with the whole-cell fan.
    var snippets=new[]{ new[]{x0,y0,x1,y0}, new[]{x1,y0,x1,y1}, new[]{x1,y1,x0,y1}, new[]{x0,y1,x0,y0} };
    pieces=new List<PathsD>();
    foreach(var sn in snippets)
    {
     PathsD tri=new PathsD{ new PathD{ new PointD(sn[0],sn[1]),new PointD(sn[2],sn[3]),new PointD(mx,my)} };
     var piece=Clipper.Intersect(clip,tri,FillRule.EvenOdd,6);
     if(piece!=null && piece.Count>0) pieces.Add(piece);
    }
   } else pieces=new List<PathsD>{clip};
   var sol=new List<PathD>();
   foreach(var piece in pieces)
    SafeTriangulate(piece,sol,0);
   foreach(var tr in sol)
   {
    if(tr.Count!=3)continue;
    int a=Add(tr[0].x,tr[0].y),b=Add(tr[1].x,tr[1].y),c=Add(tr[2].x,tr[2].y);
    // Triangles whose corners welded together are dropped.
    if(a==b||b==c||a==c)continue;
    // welding may have moved corners, so check orientation on the welded vertices
    Pt2 A=verts[a],B=verts[b],C=verts[c]; double cr=(B.X-A.X)*(C.Y-A.Y)-(C.X-A.X)*(B.Y-A.Y);
    if(Math.Abs(cr)<1e-10) continue; // genuinely degenerate, drop
    // Triangles are stored counter-clockwise in world coordinates, which the top/bottom winding
    // and side quads depend on.
    tris.Add(cr>0?new[]{a,b,c}:new[]{a,c,b});
   }
  }
  if(tris.Count==0)return mesh;
  RepairTJunctions(tris,verts);
  int n=verts.Count;
  // Top vertex i is mesh vertex i and its bottom copy is n+i, which relies on the new mesh
  // appending vertices in order.
  for(int i=0;i<n;i++){var p=verts[i];mesh.Add(new P3(p.X,p.Y,top(p.X,p.Y)));}
  // The bottom is forced at least 0.005 below the top, so the shell keeps a thickness even where
  // bottom rises above top.
  for(int i=0;i<n;i++){var p=verts[i];double z=bottom!=null?bottom(p.X,p.Y):mesh.V[i].Z-thickness;if(z>mesh.V[i].Z-0.005)z=mesh.V[i].Z-0.005;mesh.Add(new P3(p.X,p.Y,z));}
  var ec=new Dictionary<long,int>(LongKey.Instance);
  Func<int,int,long> E=(a,b)=>a>=b?(((long)b)<<32)|(uint)a:(((long)a)<<32)|(uint)b;
  // Bottom triangles swap two corners so they face the opposite way. Edge counts use an
  // order-independent key, so a shared edge counts 2.
  foreach(var t in tris){mesh.Tri(t[0],t[1],t[2]);mesh.Tri(n+t[0],n+t[2],n+t[1]);for(int e=0;e<3;e++){var k=E(t[e],t[(e+1)%3]);int c2;ec[k]=ec.TryGetValue(k,out c2)?c2+1:1;}}
  // sides only for edges used by exactly one triangle (outer + holes), wound
  // so the solid is closed and outward
  foreach(var t in tris)for(int e=0;e<3;e++){int a=t[e],b=t[(e+1)%3];if(ec[E(a,b)]==1)mesh.Quad(a,n+a,n+b,b);}
  return mesh;
 }
 // safety net: if a piece still contains a negatively oriented path (a hole),
 // recursively subdivide into smaller tiles so triangulation always succeeds
 static void SafeTriangulate(PathsD piece, List<PathD> sol, int depth)
 {
  // Triangles are appended to sol as corner paths, and a null or empty piece adds nothing.
  if(piece==null||piece.Count==0)return;
  bool nonconvex=false;
  foreach(var t in piece) if(t.Count>=3 && Clipper.Area(t)<-1e-12){nonconvex=true;break;}
  if(!nonconvex)
  {
   foreach(var tt in piece)
    if(tt.Count>=3 && Math.Abs(Clipper.Area(tt))>=1e-12)
    {
     var pl=new List<Pt2>(tt.Count); foreach(var q in tt) pl.Add(new Pt2(q.x,q.y));
     // CorbelModel.Ear is used here as returning index triples into pl, which are mapped back to
     // the original PointD corners.
     foreach(var e in CorbelModel.Ear(pl)) sol.Add(new PathD{tt[e[0]],tt[e[1]],tt[e[2]]});
    }
   return;
  }
  // After seven levels of quadrant splits, a piece that still has a negative-area path adds no
  // triangles.
  if(depth>=7)return;
  double minX=double.MaxValue,minY=double.MaxValue,maxX=double.MinValue,maxY=double.MinValue;
  foreach(var t in piece)foreach(var q in t){minX=Math.Min(minX,q.x);maxX=Math.Max(maxX,q.x);minY=Math.Min(minY,q.y);maxY=Math.Max(maxY,q.y);}
  double mx2=(minX+maxX)/2,my2=(minY+maxY)/2;
  // The quadrants split the piece's own bounding box at its centre, not the grid cell.
  var quads=new[]{new[]{minX,minY,mx2,my2},new[]{mx2,minY,maxX,my2},new[]{mx2,my2,maxX,maxY},new[]{minX,my2,mx2,maxY}};
  foreach(var q in quads)
  {
   if(q[2]-q[0]<1e-6||q[3]-q[1]<1e-6)continue;
   var sq=new PathsD{new PathD{new PointD(q[0],q[1]),new PointD(q[2],q[1]),new PointD(q[2],q[3]),new PointD(q[0],q[3])}};
   var sub=Clipper.Intersect(piece,sq,FillRule.EvenOdd,6);
   SafeTriangulate(sub,sol,depth+1);
  }
 }
 // A T-junction is a boundary vertex lying in the interior of another
 // triangle's edge. Splitting the host triangle at that vertex makes the
 // profile boundary coincide exactly with a mesh edge, closing the crevices.
 static void RepairTJunctions(List<int[]> tris, List<Pt2> verts)
 {
  // Edge counts and boundary vertices are computed once per pass, so triangles created by a split
  // are only tested in the next pass. Four passes at most.
  for(int pass=0;pass<4;pass++)
  {
   var cnt=new Dictionary<long,int>(LongKey.Instance);
   Func<int,int,long> E=(a,b)=>a>=b?(((long)b)<<32)|(uint)a:(((long)a)<<32)|(uint)b;
   foreach(var t in tris)for(int e=0;e<3;e++){var k=E(t[e],t[(e+1)%3]);cnt[k]=cnt.TryGetValue(k,out int c3)?c3+1:1;}
   var bnd=new HashSet<int>();
   foreach(var t in tris)for(int e=0;e<3;e++)if(cnt[E(t[e],t[(e+1)%3])]==1){bnd.Add(t[e]);bnd.Add(t[(e+1)%3]);}
   if(bnd.Count==0)break;
   double minX=double.MaxValue,minY=double.MaxValue,maxX=double.MinValue,maxY=double.MinValue;
   foreach(int b in bnd){var p=verts[b];minX=Math.Min(minX,p.X);maxX=Math.Max(maxX,p.X);minY=Math.Min(minY,p.Y);maxY=Math.Max(maxY,p.Y);}
   // Bucket size is about twice the mean spacing if boundary vertices filled the box. Example: a
   // 10×10 box with 100 vertices gives sqrt(100.02/100)·2≈2.0, never below 0.001.
   double buck=Math.Max(0.001,Math.Sqrt(Math.Max(1e-6,(maxX-minX+0.001)*(maxY-minY+0.001))/Math.Max(1,bnd.Count))*2);
   var buckets=new Dictionary<long,List<int>>(LongKey.Instance);
   Func<double,long> BX=x=>(long)Math.Floor((x-minX)/buck);
   Func<double,long> BY=y=>(long)Math.Floor((y-minY)/buck);
   // This key layout must match the one NearV rebuilds.
   foreach(int b in bnd){long k=(BX(verts[b].X)<<32)^(BY(verts[b].Y)&0xffffffffL);
    List<int> l;if(!buckets.TryGetValue(k,out l))l=buckets[k]=new List<int>(2);l.Add(b);}
   // Candidates come from buckets covering the edge's box widened by 3e-4.
   Func<Pt2,Pt2,IEnumerable<int>> Near=(P,Q)=>NearV(buckets,BX(Math.Min(P.X,Q.X)-3e-4),BX(Math.Max(P.X,Q.X)+3e-4),BY(Math.Min(P.Y,Q.Y)-3e-4),BY(Math.Max(P.Y,Q.Y)+3e-4));
   var R=false;var nt=new List<int[]>(tris.Count);
   foreach(var t in tris)
   {
    int[] patch=null; // at most one split per triangle per pass
    for(int e=0;e<3 && patch==null;e++)
    {
     int a=t[e],b=t[(e+1)%3],c=t[(e+2)%3];
     // Only edges used by a single triangle can host a T-junction.
     if(cnt[E(a,b)]!=1)continue;
     var A2=verts[a];var B2=verts[b];double len=SketchModel.Dist(A2,B2);
     foreach(var cv in Near(A2,B2))
     {
      if(cv==a||cv==b||cv==c)continue;
      double tt2;
      double d=SketchModel.SegDist(verts[cv],A2,B2,out tt2);
      // A vertex qualifies when it lies within 2e-4 of the edge and the parameter returned by
      // SegDist is strictly between 1e-4 and 0.9999, on an edge longer than 1e-4.
      if(d>=2e-4||tt2<=1e-4||tt2>=0.9999||len<=1e-4)continue;
      // Both halves keep the opposite corner c and the original winding order.
      nt.Add(new[]{a,cv,c});nt.Add(new[]{cv,b,c});patch=t;R=true;break;
     }
    }
    if(patch==null)nt.Add(t);
   }
   // The loop stops early once a pass makes no split.
   tris.Clear();tris.AddRange(nt);if(!R)break;
  }
 }
 // boundary vertices in the given bucket range; all of them if the range is large
 static IEnumerable<int> NearV(Dictionary<long,List<int>> buckets,long i0,long i1,long j0,long j1)
 {
  long tot=(i1-i0+1)*(j1-j0+1);
  // With more than 4096 buckets it returns every boundary vertex. Each vertex sits in one bucket,
  // so none is repeated.
  if(tot>4096){foreach(var l in buckets.Values)foreach(var q in l)yield return q;yield break;}
  for(long i=i0;i<=i1;i++)for(long j=j0;j<=j1;j++){List<int> l;if(buckets.TryGetValue((i<<32)^(j&0xffffffffL),out l))foreach(var q in l)yield return q;}
 }
 // signed distance to the polygon boundary: + interior, - exterior
 public static double SignedDistance(List<List<Pt2>> loops, double x, double y)
 {
  double best=double.MaxValue;bool inside=false;var P=new Pt2(x,y);
  foreach(var l in loops)
  {
   int j=l.Count-1;
   // The crossing test toggles across all loops, so holes count as outside. Horizontal edges never
   // pass the first condition, and the 1e-300 only keeps the division finite.
   for(int i=0;i<l.Count;i++){double t;double d=SketchModel.SegDist(P,l[j],l[i],out t);if(d<best)best=d;if((l[i].Y>y)!=(l[j].Y>y)&&x<(l[j].X-l[i].X)*(y-l[i].Y)/(l[j].Y-l[i].Y+1e-300)+l[i].X)inside=!inside;j=i;}
  }
  // With no segments, best stays double.MaxValue and the result is its negative.
  return inside?best:-best;
 }
 // Offset profile polygons by distance d (mitered)
 public static List<List<Pt2>> Offset(List<List<Pt2>> loops,double d)
 {
  var sol=new PathsD();
  foreach(var l in loops){var p=new PathD();foreach(var v in l)p.Add(new PointD(v.X,v.Y));sol.Add(p);}
  // Distances under 1e-6 return the converted input unchanged. Otherwise the mitered offset uses a
  // miter limit of 3.0 and 4 decimal places of precision.
  var r=Math.Abs(d)<1e-6?sol:Clipper.InflatePaths(sol,d,JoinType.Miter,EndType.Polygon,3.0,4,0);
  var o=new List<List<Pt2>>();
  // Result paths with fewer than three points are dropped.
  foreach(var P in r){var pl=new List<Pt2>();foreach(var v in P)pl.Add(new Pt2(v.x,v.y));if(pl.Count>=3)o.Add(pl);}
  return o;
 }
 // Union of many polygons, largest area first
 public static List<List<Pt2>> Union(List<List<Pt2>> polys)
 {
  var p=new PathsD();
  foreach(var l in polys){var q=new PathD();foreach(var v in l)q.Add(new PointD(v.X,v.Y));p.Add(q);}
  var r=Clipper.Union(p,FillRule.NonZero);
  var o=new List<List<Pt2>>();
  foreach(var P in r){var pl=new List<Pt2>();foreach(var v in P)pl.Add(new Pt2(v.x,v.y));if(pl.Count>=3)o.Add(pl);}
  // The sort compares absolute areas, so outer loops and holes are ranked together regardless of
  // orientation.
  o.Sort((a,b)=>Math.Abs(SketchModel.SignedArea(b)).CompareTo(Math.Abs(SketchModel.SignedArea(a))));
  return o;
 }
 // main direction = longest edge of a loop
 public static double MainDirection(List<Pt2> l){
  double best=-1,ang=0;
  // Ties keep the first longest edge, and the last edge wraps back to the first point.
  for(int i=0;i<l.Count;i++){var a=l[i];var b=l[(i+1)%l.Count];double d=SketchModel.Dist(a,b);if(d>best){best=d;ang=Math.Atan2(b.Y-a.Y,b.X-a.X);}}
  while(ang>Math.PI/2)ang-=Math.PI;while(ang<=-Math.PI/2)ang+=Math.PI;return ang;
 }
}
}
