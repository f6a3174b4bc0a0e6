/*
 * Runs a borderless setup window drawn entirely with GDI+ and GDI text, switching among the
 * screens held in `screen` (welcome, wait for Revit, working, done, error, uninstall confirm,
 * removed). A 30 ms timer drives every animation. During an install it advances a slideshow "film"
 * in the left panel, holding it back at each blend and at the end until the progress reported by a
 * background worker thread allows more, and the bar is drawn from that film position. The worker
 * posts its progress to the UI thread through BeginInvoke, so `target`, `rowState` and `status`
 * are only changed there. Each full paint rebuilds `hots`, which the mouse handlers hit-test, and
 * sets `primary` for the Enter key. RenderVideo and RenderScreens reuse the same painting code to
 * write PNG files.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelvatraSetup {

// Pelvatra's dark install screen, redone without a border and drawn entirely in
// code so it stays sharp on high-DPI screens.
class SetupForm : Form {

	/// <summary>
	/// When set, replaces the stopwatch for the fade-in overlay, so RenderVideo can fix each
	/// frame's time.
	/// </summary>
	double? filmTime;
	/// <summary>
	/// Seg is each slide's share of the timeline in seconds, Trans is the length of a blend, and
	/// FadeIn is the length of the opening fade from near-black.
	/// </summary>
	const double Seg = 2.8, Trans = 1.5, FadeIn = 1.0;
	/// <summary>
	/// Panel size the slides were last pre-scaled for; PrepareFilm does nothing while it is
	/// unchanged.
	/// </summary>
	Size filmSize;
	/// <summary>
	/// Slide index and blend fraction from the most recent PaintFilm, read by PaintFilmCaptions, so
	/// captions follow the last painted film frame.
	/// </summary>
	int filmIndex = 0;
	double filmK = 0;
	readonly List<Slide> slides = new List<Slide>();
	readonly Stopwatch clock = Stopwatch.StartNew();
	double film = -1;            // video time while the work runs; -1 before it starts
	/// <summary>
	/// Only the fade-in overlay reads this; the slides themselves follow `film`.
	/// </summary>
	double FilmTime { get { return filmTime ?? clock.Elapsed.TotalSeconds; } }
	/// <summary>
	/// With three slides this is 8.4 s. With none it is still 2.8 s, so dividing by it never
	/// divides by zero.
	/// </summary>
	double FilmLength { get { return Math.Max(1, slides.Count) * Seg; } }

	// The film is ordered segments with 1.5 s blends; transition i occupies
	// [i*Seg - 0.75, i*Seg + 0.75].
	void FilmState(out int i, out double k) {
		// A negative film (removal) is treated as 0, so the first slide shows still. Example with
		// three slides: at t = 3.0 the first blend starts at 2.05, so i = 0 and k = (3.0 - 2.05) /
		// 1.5 = 0.633. At t = 4.0 that blend has ended at 3.55, so i = 1, and the second blend has
		// not started (4.85), so k = 0.
		double t = Math.Max(0, film);
		i = 0; k = 0;
		// There are slides.Count - 1 blends, one between each pair of neighbouring slides.
		for (int b = 0; b < slides.Count - 1; b++) {
			double begin = (b + 1) * Seg - 0.75;
			// This blend is over, so slide b + 1 is fully shown; keep checking the later blends.
			if (t >= begin + Trans) { i = b + 1; continue; }
			if (t >= begin) { k = (t - begin) / Trans; return; }
			// Before this blend starts, so the slide already found stands with k = 0.
			break;
		}
	}

	// The timeline holds just before a transition until the install progress
	// allows it, and holds before the end until the work has finished.
	double AdvanceFilm(double p, double dt, double progress, bool finished) {
		// Between markers the film plays in real time whatever the progress; only the start of
		// each blend and the end are gated. Example with three slides: len = 8.4 and progress 0.25
		// gives allowed = 2.1, which passes the first marker at 2.05. The film then waits at 4.849
		// until progress reaches 4.85 / 8.4, about 0.577.
		double len = FilmLength;
		double step = p + dt;
		// Once the worker has finished, the whole length is allowed; before that the allowance
		// grows with the reported fraction.
		double allowed = finished ? len : progress * len;
		for (int b = 0; b < slides.Count - 1; b++) {
			double marker = (b + 1) * Seg - 0.75;
			// The hold sits 1 ms short of the marker, so the next tick still sees p < marker and
			// tests the gate again. Math.Max keeps the film from ever moving backward.
			if (p < marker && step >= marker && allowed < marker) return Math.Max(p, marker - 0.001);
		}
		// Stopping 1 ms before the end keeps film / FilmLength under 1, so OnTick cannot end the
		// install before the worker has finished.
		if (step >= len && !finished) return Math.Max(p, len - 0.001);
		return Math.Min(step, len);
	}

	/// <summary>
	/// Each slide gets a zoom and a centre point, as fractions of the image, for u = 0 and u = 1 of
	/// its own motion.
	/// </summary>
	void LoadFilm() {
		Add("slide-lantern.jpg", "PARAMETRIC FACADE", 1.04f, 1.04f, 0.41f, 0.47f, 0.41f, 0.47f);
		Add("slide-dome.jpg", "LATTICE DOME", 1.00f, 1.00f, 0.53f, 0.50f, 0.53f, 0.50f);
		Add("slide-panel.jpg", "LASER-CUT SCREEN", 1.06f, 1.06f, 0.47f, 0.50f, 0.47f, 0.50f);
	}
	/// <summary>
	/// A slide whose resource fails to load is logged and skipped, so `slides` can hold fewer than
	/// three entries; the film and captions work from whatever count is present.
	/// </summary>
	void Add(string res, string label, float z0, float z1, float x0, float y0, float x1, float y1) {
		try {
			slides.Add(new Slide { Src = Image.FromStream(Core.Res(res)), Label = label, Z0 = z0, Z1 = z1,
				X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 });
		} catch (Exception e) { Log.Write("film " + res + ": " + e.Message); }
	}

	// Zoom edges repeat themselves instead of fading into transparency.
	static ImageAttributes Edges() { var a = new ImageAttributes(); a.SetWrapMode(WrapMode.TileFlipXY); return a; }

	// Pre-scale each slide to the panel size, with some headroom for zooming.
	void PrepareFilm(Size side) {
		// Rebuilding happens only when the panel size changes, for example when S differs between
		// runs.
		if (filmSize == side) return;
		filmSize = side;
		float target = (float)side.Width / side.Height;
		foreach (var s in slides) {
			float srcAspect = (float)s.Src.Width / s.Src.Height;
			// Height of the source region that fills the panel's aspect: a wider source is cropped
			// by height, a taller one by width / target.
			float srcCrop = srcAspect > target ? s.Src.Height : s.Src.Width / target;
			// Scales so that crop is 1.22 times the panel height, capped at 1.5. Example: panel
			// 312×540, source 1600×1000 with aspect 1.6 > 0.578, so srcCrop = 1000, up = 540 ×
			// 1.22 / 1000 = 0.659, and the result is 1054×659.
			float up = Math.Min(1.5f, side.Height * 1.22f / srcCrop);
			int w = Math.Max(1, (int)(s.Src.Width * up)), h = Math.Max(1, (int)(s.Src.Height * up));
			// The old scaled bitmap is released before it is replaced.
			if (s.Img != null) s.Img.Dispose();
			// Premultiplied-alpha format, which GDI+ composites without converting each draw.
			s.Img = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
			using (var g = Graphics.FromImage(s.Img))
			using (var at = Edges()) {
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.CompositingQuality = CompositingQuality.HighQuality;
				// The TileFlipXY attributes stop the bicubic filter from blending transparent
				// pixels into the border.
				g.DrawImage(s.Src, new Rectangle(0, 0, w, h), 0, 0, s.Src.Width, s.Src.Height,
					GraphicsUnit.Pixel, at);
			}
		}
	}

	/// <summary>
	/// Cubic ease-in-out on a clamped t: 0.25 gives 0.0625, 0.5 gives 0.5 and 0.75 gives 0.9375.
	/// </summary>
	static float Ease(double t) {
		t = Math.Max(0, Math.Min(1, t));
		return (float)(t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2);
	}
	/// <summary>
	/// Cosine ease on a clamped t, slower at both ends than linear; 0.5 gives 0.5.
	/// </summary>
	static float Gentle(double t) {
		t = Math.Max(0, Math.Min(1, t));
		return (float)(0.5 - 0.5 * Math.Cos(Math.PI * t));
	}
	/// <summary>
	/// Returns the source rectangle in Img pixels: a crop with the panel's aspect, shrunk by the
	/// zoom, centred on (cx, cy), and clamped inside the image. Example: Img 1054×659 on a 312×540
	/// panel gives ch = 659 and cw = 380.8. Zoom 1.04 then gives w = 366.2 and h = 633.7. The y
	/// centre at 0.47 would start at -7.1, so it is clamped to 0.
	/// </summary>
	RectangleF View(Slide s, double u, float extra) {
		float e = Gentle(u);
		float z = (s.Z0 + (s.Z1 - s.Z0) * e) * extra;
		float cx = s.X0 + (s.X1 - s.X0) * e, cy = s.Y0 + (s.Y1 - s.Y0) * e;
		float iw = s.Img.Width, ih = s.Img.Height;
		float target = (float)filmSize.Width / filmSize.Height, aspect = iw / ih;
		float cw, ch;
		if (aspect > target) { ch = ih; cw = ih * target; } else { cw = iw; ch = iw / target; }
		float w = cw / z, h = ch / z;
		float x = Math.Max(0, Math.Min(iw - w, cx * iw - w / 2)), y = Math.Max(0, Math.Min(ih - h, cy * ih - h / 2));
		return new RectangleF(x, y, w, h);
	}
	void Shot(Graphics g, Rectangle dst, Slide s, double u, float extra, float alpha) {
		// A nearly invisible layer is skipped entirely.
		if (alpha <= 0.003f) return;
		var r = View(s, u, extra);
		using (var at = Edges()) {
			// A colour matrix is attached only when partly transparent; Matrix33 scales the alpha
			// channel by `alpha`.
			if (alpha < 0.997f) at.SetColorMatrix(new ColorMatrix {
				Matrix00 = 1, Matrix11 = 1, Matrix22 = 1, Matrix33 = alpha, Matrix44 = 1 });
			g.DrawImage(s.Img, dst, r.X, r.Y, r.Width, r.Height, GraphicsUnit.Pixel, at);
		}
	}

	void PaintFilm(Graphics g, Rectangle side) {
		// With no slides the panel is filled with the flat panel colour and nothing else is drawn.
		if (slides.Count == 0) { using (var b = new SolidBrush(Panel)) g.FillRectangle(b, side); return; }
		PrepareFilm(side.Size);
		// Quality settings are saved, lowered to bilinear and high-speed for the per-frame draws,
		// and restored at the end, so the rest of the paint keeps the caller's settings.
		var ipm = g.InterpolationMode; var cq = g.CompositingQuality;
		g.InterpolationMode = InterpolationMode.Bilinear;
		g.CompositingQuality = CompositingQuality.HighSpeed;
		var oldClip = g.Clip;
		// Clipping to the panel keeps zoomed or feathered draws out of the content column.
		g.SetClip(side, CombineMode.Intersect);
		int i; double k;
		FilmState(out i, out k);
		var left = slides[i];
		// A plain frame when no blend is running or the current slide is the last. Otherwise
		// blends alternate: even indices use the arch reveal and odd ones the light sweep.
		if (k <= 0 || i + 1 >= slides.Count) Shot(g, side, left, 0, 1, 1);
		else if (i % 2 == 0) ArchReveal(g, side, left, 0, slides[i + 1], 0, k);
		else LightSweep(g, side, left, 0, slides[i + 1], 0, k);
		double t = FilmTime;
		// A near-black cover whose opacity falls from 255 to 0 over FadeIn; at t = 0.5 s it is
		// (int)(255 × 0.5) = 127.
		if (t < FadeIn) using (var hide = new SolidBrush(Color.FromArgb((int)(255f * (1 - Gentle(t / FadeIn))), 10, 10, 9)))
			g.FillRectangle(hide, side);
		g.InterpolationMode = ipm; g.CompositingQuality = cq; g.Clip = oldClip;
		// Kept for PaintFilmCaptions, which is drawn after the gradient in PaintSide.
		filmIndex = i; filmK = k;
	}

	/// <summary>
	/// The outgoing slide is drawn whole, then the incoming one is drawn only inside an arch that
	/// grows up from below the bottom centre, with a glowing outline over the edge.
	/// </summary>
	void ArchReveal(Graphics g, Rectangle r, Slide a, double ua, Slide b, double ub, double k) {
		float e = Ease(k);
		Shot(g, r, a, ua, 1, 1);
		// At e = 1 the arch is 1.95 times the panel width and 1.5 times that tall, so it covers
		// the panel by the end. The 2 px minimum avoids a degenerate path at e = 0.
		float w = Math.Max(2f, e * r.Width * 1.95f), h = w * 1.5f;
		// The base sits 10% of the height below the panel, so the straight sides start off-screen.
		float cx = r.X + r.Width / 2f, baseY = r.Bottom + r.Height * 0.10f;
		using (var arch = ArchPath(cx, baseY, w, h)) {
			var oldClip = g.Clip;
			g.SetClip(arch, CombineMode.Intersect);
			Shot(g, r, b, ub, 1, 1);
			g.Clip = oldClip;
			// The outline fades as 1 - e², for example 0.75 at e = 0.5, and is gone when the blend
			// ends.
			float glow = Math.Max(0f, 1f - e * e);
			var sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
			// Four stacked faint strokes, 20, 15, 10 and 5 px wide at S = 1, build a halo under
			// the sharp edge.
			for (int i = 4; i >= 1; i--)
				using (var gp = new Pen(Color.FromArgb((int)(24 * glow), 240, 214, 152), i * 5 * S))
					g.DrawPath(gp, arch);
			using (var edge = new Pen(Color.FromArgb((int)(240 * glow), 250, 232, 188), 1.7f * S)) g.DrawPath(edge, arch);
			// A second, thinner arch inset 9 px on each side and 9 px lower at the top.
			using (var inner = ArchPath(cx, baseY, Math.Max(2, w - 18 * S), h - 9 * S))
			using (var innerP = new Pen(Color.FromArgb((int)(130 * glow), 207, 174, 114), 1 * S)) g.DrawPath(innerP, inner);
			g.SmoothingMode = sm;
		}
	}
	/// <summary>
	/// Left side straight up to the arc's centre line, a half circle of diameter w across the top
	/// from 180°, then the right side down. The topmost point is at baseY - h, and the sides only
	/// rise when h &gt; w / 2, which holds for the h = 1.5w used here.
	/// </summary>
	static GraphicsPath ArchPath(float cx, float baseY, float w, float h) {
		var p = new GraphicsPath();
		float x = cx - w / 2f, topC = baseY - h;
		p.AddLine(x, baseY, x, topC + w / 2f);
		p.AddArc(x, topC, w, w, 180, 180);
		p.AddLine(x + w, topC + w / 2f, x + w, baseY);
		p.CloseFigure();
		return p;
	}

	// A bright feathered band sweeps across the panel at 64 degrees.
	void LightSweep(Graphics g, Rectangle r, Slide a, double ua, Slide b, double ub, double k) {
		float e = Ease(k);
		Shot(g, r, a, ua, 1, 1);
		double ang = 64 * Math.PI / 180;
		// (nx, ny) is the unit normal of the band's edge; FB is the feather width, 95 px at S = 1.
		float nx = (float)Math.Cos(ang), ny = (float)Math.Sin(ang), FB = 95 * S;
		// Projecting the four corners onto the normal gives the range the edge must cross to sweep
		// the whole panel.
		float[] proj = { r.Left * nx + r.Top * ny, r.Right * nx + r.Top * ny,
			r.Left * nx + r.Bottom * ny, r.Right * nx + r.Bottom * ny };
		// A margin of 0.7 × FB before the first corner and FB past the last lets the glow enter
		// and leave fully outside the panel.
		float pLo = proj.Min() - FB * 0.7f, pHi = proj.Max() + FB;
		float p = pLo + (pHi - pLo) * e;
		// Everything whose projection is at most p already shows the incoming slide.
		var band = Band(r, nx, ny, float.NegativeInfinity, p);
		// Fewer than three points means the edge has not reached the panel yet.
		if (band.Length >= 3) {
			var old = g.Clip;
			using (var gp = new GraphicsPath()) {
				gp.AddPolygon(band);
				g.SetClip(gp, CombineMode.Intersect);
			}
			Shot(g, r, b, ub, 1, 1);
			g.Clip = old;
		}
		// Antialiasing is off so neighbouring slices meet without seams between them.
		var sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.None;
		// The glow spans from FB behind the edge to 0.6 × FB ahead of it, in 34 slices.
		float u0 = -FB, u1 = FB * 0.6f;
		for (int i = 0; i < 34; i++) {
			float ta = u0 + (u1 - u0) * i / 34f, tb = u0 + (u1 - u0) * (i + 1) / 34f;
			float mid = (ta + tb) / 2;
			// A wide Gaussian peaking at 70 plus a narrow one peaking at 205, capped at 235; at
			// the edge itself (mid = 0) the sum of 275 is capped to 235.
			double soft = 70 * Math.Exp(-Math.Pow(mid / (0.42 * FB), 2));
			double core = 205 * Math.Exp(-Math.Pow(mid / (0.075 * FB), 2));
			int al = (int)Math.Min(235, soft + core);
			// Slices under alpha 2 add nothing visible and are skipped.
			if (al < 2) continue;
			var seg = Band(r, nx, ny, p + ta, p + tb);
			if (seg.Length < 3) continue;
			// `hot` is the narrow peak's share, moving the colour from warm gold toward
			// near-white; hot = 1 gives (255, 247, 228).
			float hot = (float)(core / (soft + core + 1e-6));
			using (var br = new SolidBrush(Color.FromArgb(al, (int)(238 + 17 * hot), (int)(200 + 47 * hot), (int)(130 + 98 * hot))))
				g.FillPolygon(br, seg);
		}
		g.SmoothingMode = sm;
	}
	/// <summary>
	/// Starts with the panel rectangle and cuts it to lo ≤ projection ≤ hi; an infinite bound skips
	/// that cut.
	/// </summary>
	static PointF[] Band(Rectangle r, float nx, float ny, float lo, float hi) {
		var poly = new List<PointF> {
			new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
		if (float.IsInfinity(lo) == false) poly = Cut(poly, nx, ny, lo, true);
		if (float.IsInfinity(hi) == false) poly = Cut(poly, nx, ny, hi, false);
		return poly.ToArray();
	}
	/// <summary>
	/// One pass of Sutherland–Hodgman clipping against the line where the projection equals
	/// `limit`. Vertices on the kept side are copied, and an intersection point is added wherever
	/// an edge crosses the line. An empty input gives an empty output.
	/// </summary>
	static List<PointF> Cut(List<PointF> poly, float nx, float ny, float limit, bool keepAbove) {
		var outp = new List<PointF>();
		for (int i = 0; i < poly.Count; i++) {
			var c = poly[i]; var d = poly[(i + 1) % poly.Count];
			float sc = c.X * nx + c.Y * ny - limit, sd = d.X * nx + d.Y * ny - limit;
			bool ic = keepAbove ? sc >= 0 : sc <= 0, id = keepAbove ? sd >= 0 : sd <= 0;
			if (ic) outp.Add(c);
			// t is where the signed distance reaches zero along c→d; sc and sd have opposite signs
			// here, so the denominator is not zero.
			if (ic != id) { float t = sc / (sc - sd); outp.Add(new PointF(c.X + (d.X - c.X) * t, c.Y + (d.Y - c.Y) * t)); }
		}
		return outp;
	}
	void PaintFilmCaptions(Graphics g, Rectangle side) {
		int n = slides.Count;
		// With fewer than two slides there are no segment bars or captions.
		if (n < 2) return;
		// Segment width after 28 px margins and 6 px gaps. Example: three slides at S = 1 give w =
		// 256 and segW = (256 - 12) / 3 = 81.3.
		float x0 = side.X + D(28), w = side.Width - D(56), gap = D(6), segW = (w - gap * (n - 1)) / n;
		float y = D(26), lh = Math.Max(1.5f, 2 * S);
		for (int i = 0; i < n; i++) {
			float x = x0 + i * (segW + gap);
			using (var track = new SolidBrush(Color.FromArgb(60, 255, 255, 255))) g.FillRectangle(track, x, y, segW, lh);
			// Each bar fills as the film crosses its own Seg-long interval. While film is negative
			// (removal), every bar stays empty.
			double p = film < 0 ? 0 : Math.Max(0, Math.Min(1, (film - i * Seg) / Seg));
			if (p > 0) using (var fill = new SolidBrush(Color.FromArgb(235, GoldHi))) g.FillRectangle(fill, x, y, (float)(segW * p), lh);
		}
		// The outgoing label fades over the first 45% of a blend and the incoming one over the
		// last 45%, rising 5 px as it appears, so neither shows in the middle 10%.
		float outA = filmK <= 0 ? 1 : 1 - Gentle(filmK / 0.45);
		float inA = filmK <= 0 ? 0 : Gentle((filmK - 0.55) / 0.45);
		CaptionText(g, slides[filmIndex].Label, outA, x0, y + D(13));
		if (filmIndex + 1 < n) CaptionText(g, slides[filmIndex + 1].Label, inA, x0, y + D(13) + (1 - inA) * D(5));
	}
	void CaptionText(Graphics g, string s, float alpha, float x, float y) {
		// Near-zero alpha is skipped; otherwise a dark copy offset by S sits under the text as a
		// shadow.
		if (alpha <= 0.01f) return;
		Spaced(g, s, fEyebrow, Color.FromArgb((int)(110 * alpha), 0, 0, 0), x + S, y + S, 2.2f * S);
		Spaced(g, s, fEyebrow, Color.FromArgb((int)(235 * alpha), 244, 238, 226), x, y, 2.2f * S);
	}

	// The film as numbered PNG frames at 30 per second, from its fade-in to its end.
	public static void RenderVideo(string dir) {
		// Frame i is drawn at film time i / 30 s.
		const double Fps = 30;
		Directory.CreateDirectory(dir);
		// Without a forced scale the frames are drawn at the authored 96 DPI size.
		if (ForceScale <= 0) ForceScale = 1;
		// The form is created only to reuse its state and painting; it is never shown.
		using (var f = new SetupForm(false)) {
			var side = f.R(0, 0, SIDE, H0);
			// Three slides give ceil(8.4 × 30) = 252, so frames 0 to 252 are written, 253 in all.
			int n = (int)Math.Ceiling(f.FilmLength * Fps);
			for (int i = 0; i <= n; i++) {
				// Setting both fields makes the slides and the fade-in follow the frame clock
				// instead of the stopwatch.
				f.film = i / Fps; f.filmTime = f.film;
				using (var bmp = new Bitmap(side.Width, side.Height))
				using (var g = Graphics.FromImage(bmp)) {
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
					f.PaintSide(g);
					// Four-digit numbers keep the files in order when sorted by name.
					bmp.Save(Path.Combine(dir, "frame-" + i.ToString("D4") + ".png"), ImageFormat.Png);
				}
			}
		}
	}

	/// <summary>
	/// Native calls used for rounded window corners and for dragging the borderless window.
	/// </summary>
	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
	[DllImport("user32.dll")]
	static extern bool ReleaseCapture();
	[DllImport("user32.dll")]
	static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

	/// <summary>
	/// The form's palette, shared by every screen.
	/// </summary>
	static readonly Color Bg = Color.FromArgb(21, 21, 20);
	static readonly Color Panel = Color.FromArgb(31, 31, 29);
	static readonly Color PanelHi = Color.FromArgb(40, 40, 37);
	static readonly Color Line = Color.FromArgb(54, 53, 49);
	static readonly Color Ink = Color.FromArgb(242, 238, 230);
	static readonly Color Mut = Color.FromArgb(160, 154, 144);
	static readonly Color Dim = Color.FromArgb(118, 113, 105);
	static readonly Color Gold = Color.FromArgb(207, 174, 114);
	static readonly Color GoldHi = Color.FromArgb(240, 214, 152);
	static readonly Color GoldLo = Color.FromArgb(190, 150, 84);
	static readonly Color GoldInk = Color.FromArgb(26, 23, 18);
	static readonly Color Red = Color.FromArgb(226, 120, 104);
	// Form layout is authored at 96 DPI and scaled as a whole, so controls keep
	// their relative positions on every display.
	readonly float S = 1f;
	/// <summary>
	/// Scales a 96 DPI length and rounds; at S = 1.5, D(312) = 468.
	/// </summary>
	int D(float v) { return (int)Math.Round(v * S); }
	Rectangle R(float x, float y, float w, float h) { return new Rectangle(D(x), D(y), D(w), D(h)); }

	/// <summary>
	/// Authored client size, sidebar width, and the content column's x and width; 360 + 432 leaves
	/// a 48 px right margin.
	/// </summary>
	const int W0 = 840, H0 = 540;
	const int SIDE = 312, X0 = 360, CW = 432;
	public static float ForceScale;   // overrides the detected scale when set

	Screen screen;
	/// <summary>
	/// How the installed copy compares with this setup, decided once in the constructor.
	/// </summary>
	Kind kind;
	readonly bool startedForUninstall;
	List<RevitVersion> versions;
	Installed installed;
	string error = "", status = "";
	bool updating, removing, hasGuide;
	/// <summary>
	/// Work waiting on the WaitRevit screen, run by OnTick once Revit is no longer running.
	/// </summary>
	Action pending;

	/// <summary>
	/// `target` is the worker's reported fraction, kept from falling by Math.Max; `shown` is the
	/// fraction drawn in the bar.
	/// </summary>
	double target = 0, shown = 0;
	readonly Dictionary<int, int> rowState = new Dictionary<int, int>();  // 0 waiting, 1 installing, 2 done
	/// <summary>
	/// MinValue means "not yet". doneAt is set when the worker returns and set again when the
	/// finished screen appears.
	/// </summary>
	DateTime workStarted = DateTime.MinValue, doneAt = DateTime.MinValue;
	/// <summary>
	/// Counts timer ticks; used for the Revit polling interval and the bar's sheen.
	/// </summary>
	int tick;

	// Version rows tick off as the bar moves between 6% and 92%.
	const double RowsFrom = 0.06, RowsTo = 0.92;

	Image lockup;
	Font fTitle, fTag, fBody, fSmall, fSemi, fBtn, fEyebrow, fBadge;
	/// <summary>
	/// Static, so the embedded fonts load once per process, even when several forms are created.
	/// </summary>
	static System.Drawing.Text.PrivateFontCollection pfc;
	static FontFamily serif, serifItalic;
	/// <summary>
	/// Ids of the hotspot under the cursor and of the one the left button went down on.
	/// </summary>
	string hover, pressed;

	/// <summary>
	/// Rebuilt on every full paint. Entries added later sit on top and win in HotAt.
	/// </summary>
	readonly List<Hot> hots = new List<Hot>();
	readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30 };
	/// <summary>
	/// The action for Enter, set by the screen painted last; null disables Enter.
	/// </summary>
	Action primary;
	float spin = 0;
	/// <summary>
	/// -1 marks the first tick, which then uses a 30 ms step.
	/// </summary>
	double lastTick = -1;
	/// <summary>
	/// Until one full paint has run, a paint never takes the sidebar-only path.
	/// </summary>
	bool painted = false;

	public SetupForm(bool uninstall) : this(uninstall, null, null) { }
	/// <summary>
	/// Callers may pass versions and install details; the public overload passes nulls, so
	/// detection runs here.
	/// </summary>
	SetupForm(bool uninstall, List<RevitVersion> v, Installed inst) {
		startedForUninstall = uninstall;
		Text = uninstall ? "Remove Pelvatra" : "Pelvatra Setup";
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		AutoScaleMode = AutoScaleMode.None;
		BackColor = Bg;
		DoubleBuffered = true;
		KeyPreview = true;
		ShowInTaskbar = true;
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
			ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		try {
			// The system DPI, read from the desktop device context.
			using (var bg = Graphics.FromHwnd(IntPtr.Zero)) S = Math.Max(1f, bg.DpiX / 96f);
		} catch { }
		if (ForceScale > 0) S = ForceScale;

		ClientSize = new Size(D(W0), D(H0));
		// The form is positioned explicitly, here and again in OnLoad, before
		// the window is drawn, on the monitor under the cursor.
		PlaceInCenter();
		try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

		LoadResources();
		versions = v ?? Core.Detect();
		installed = inst ?? Core.ReadInstalled();
		hasGuide = Core.PayloadHas("Installation-Guide.html");
		// No install gives Fresh. Build 0 falls back to a label match. Otherwise the build is
		// compared with 271: lower gives Update, equal gives Same, higher gives Newer. Example:
		// build 250 gives Update.
		kind = !installed.Any ? Kind.Fresh
			: installed.Build == 0 ? (installed.Label == "V.09" ? Kind.Same : Kind.Update)
			: installed.Build < 271 ? Kind.Update
			: installed.Build == 271 ? Kind.Same : Kind.Newer;
		// A launch for removal skips the welcome screen.
		screen = uninstall ? Screen.UninstallConfirm : Screen.Welcome;

		Log.Write("setup opened: " + (uninstall ? "uninstall" : kind.ToString().ToLowerInvariant()) +
			"; Revit found: " + string.Join(", ", versions.Where(x => x.Found).Select(x => x.Year.ToString()).ToArray()));

		// The timer runs for the life of the form, on every screen.
		timer.Tick += OnTick;
		timer.Start();
	}

	// Centers the window on the monitor it is opening on, placed while it is
	// being created so the first frame is drawn where the window belongs
	// instead of at a default position and then moving.
	void PlaceInCenter() {
		try {
			// Working area of the monitor under the cursor; Math.Max keeps the top-left corner
			// inside it when the window is larger than that area.
			Rectangle wa = System.Windows.Forms.Screen.FromPoint(Cursor.Position).WorkingArea;
			Location = new Point(wa.X + Math.Max(0, (wa.Width - Width) / 2), wa.Y + Math.Max(0, (wa.Height - Height) / 2));
		} catch { }
	}
	protected override void OnLoad(EventArgs e) { PlaceInCenter(); base.OnLoad(e); }
	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		// Failures to bring the window forward are ignored.
		try { Activate(); } catch { }
	}

	// The heading faces come from embedded fonts. A failed load falls back to
	// a nearby system face.
	void LoadResources() {
		LoadFilm();
		try { lockup = Image.FromStream(Core.Res("lockup.png")); } catch { }
		// Only the first form loads the fonts; later forms reuse `serif` and `serifItalic`.
		if (pfc == null) {
			pfc = new System.Drawing.Text.PrivateFontCollection();
			foreach (string res in new[] { "serif.ttf", "serif-italic.ttf" }) {
				byte[] data = null;
				// A font missing from the resources is skipped, and its heading falls back in
				// SerifFont.
				try { using (var r = Core.Res(res)) using (var ms = new MemoryStream()) { r.CopyTo(ms); data = ms.ToArray(); } }
				catch { continue; }
				try {	// GDI+ keeps the file open, so reuse one temp copy
					// The folder name includes 271, and a file is rewritten only when its size
					// differs from the embedded copy.
					string dir = Path.Combine(Path.GetTempPath(), "PelvatraSetup-" + 271);
					Directory.CreateDirectory(dir);
					string file = Path.Combine(dir, res);
					if (!File.Exists(file) || new FileInfo(file).Length != data.Length) File.WriteAllBytes(file, data);
					pfc.AddFontFile(file);
				} catch {
					// If the temp-file route throws, the bytes are loaded as a memory font
					// instead.
					try { IntPtr m = Marshal.AllocCoTaskMem(data.Length); Marshal.Copy(data, 0, m, data.Length);
						pfc.AddMemoryFont(m, data.Length); } catch { }
				}
			}
			// Only these two exact family names are kept; any other family is ignored.
			foreach (var f in pfc.Families) if (f.Name == "Pelvatra Serif") serif = f; else if (f.Name == "Pelvatra Serif Italic") serifItalic = f;
		}
		fTitle = SerifFont(serif, 27f, false);                // heading
		// The tagline falls back to the regular serif when no italic family loaded.
		fTag   = SerifFont(serifItalic ?? serif, 19f, true);  // sidebar tagline
		fBody  = new Font("Segoe UI", 10f);
		fSmall = new Font("Segoe UI", 8.5f);
		fSemi  = new Font("Segoe UI Semibold", 10.5f);
		fBtn   = new Font("Segoe UI Semibold", 10f);
		fEyebrow = new Font("Segoe UI Semibold", 7.5f);
		fBadge   = new Font("Segoe UI Semibold", 9f);
	}

	// Builds a font from the embedded family, falling back to Georgia when it
	// cannot be used.
	static Font SerifFont(FontFamily ff, float size, bool italic) {
		try {
			if (ff != null) {
				// A family that only has an italic face gets Italic, since asking for Regular
				// would fail.
				FontStyle style = ff.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Italic;
				try {
					Font f = new Font(ff, size, style);
					// Measuring on a throwaway bitmap uses the font once here, so a family that
					// cannot be used throws now rather than during a paint.
					using (var bmp = new System.Drawing.Bitmap(1, 1))
					using (var g = System.Drawing.Graphics.FromImage(bmp)) f.GetHeight(g);
					return f;
				} catch {
					Font f = new Font(ff.Name, size, style);
					// The font is kept only when lookup by name resolves to the same family.
					if (f.Name == ff.Name) return f;   // the typeface itself loads, the family object does not
				}
			}
		} catch { }
		// Georgia is used at 86% of the size.
		return new Font("Georgia", size * 0.86f, italic ? FontStyle.Italic : FontStyle.Regular);
	}

	// The borderless window gets a drop shadow and can still be minimized.
	protected override CreateParams CreateParams {
		get { var c = base.CreateParams; c.ClassStyle |= 0x00020000; c.Style |= 0x00020000; return c; }  // CS_DROPSHADOW | WS_MINIMIZEBOX
	}
	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		try { int pref = 2; DwmSetWindowAttribute(Handle, 33, ref pref, 4); } catch { }   // rounded corners on Win11
	}

	/// <summary>
	/// While working, closing, Escape, Enter and the close button are all blocked.
	/// </summary>
	bool Busy { get { return screen == Screen.Working; } }
	protected override void OnFormClosing(FormClosingEventArgs e) {
		// Only a close started by the user is cancelled; other reasons, such as Windows shutting
		// down, still close the form.
		if (Busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
		base.OnFormClosing(e);
	}
	protected override void OnKeyDown(KeyEventArgs e) {
		// Enter runs whatever the last painted screen set as `primary`.
		if (e.KeyCode == Keys.Return && primary != null && !Busy) { primary(); e.Handled = true; }
		else if (e.KeyCode == Keys.Escape && !Busy) { Close(); e.Handled = true; }
		base.OnKeyDown(e);
	}

	Hot HotAt(Point p) {
		// Searches from the end, so the hotspot painted last is found first.
		for (int i = hots.Count - 1; i >= 0; i--) if (hots[i].R.Contains(p)) return hots[i];
		return null;
	}
	protected override void OnMouseMove(MouseEventArgs e) {
		var h = HotAt(e.Location);
		// Disabled hotspots get no hover highlight and no hand cursor.
		string nh = h != null && h.Enabled ? h.Id : null;
		if (nh != hover) { hover = nh; Invalidate(); }
		Cursor = nh != null ? Cursors.Hand : Cursors.Default;
		base.OnMouseMove(e);
	}
	protected override void OnMouseLeave(EventArgs e) { if (hover != null) { hover = null; Invalidate(); } base.OnMouseLeave(e); }
	protected override void OnMouseDown(MouseEventArgs e) {
		var h = HotAt(e.Location);
		// A left press that misses every hotspot, on the sidebar or in the top 44 px strip, drags
		// the window.
		if (e.Button == MouseButtons.Left && h == null && (e.X < D(SIDE) || e.Y < D(44))) {
			// The sidebar and the top strip move the window.
			try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { }
			return;
		}
		// Only enabled hotspots can be pressed.
		pressed = h != null && h.Enabled ? h.Id : null;
		if (pressed != null) Invalidate();
		base.OnMouseDown(e);
	}
	protected override void OnMouseUp(MouseEventArgs e) {
		var h = HotAt(e.Location);
		string p = pressed; pressed = null;
		if (p != null) Invalidate();
		// The action runs only when the release lands on the same enabled hotspot that was
		// pressed; sliding off before releasing cancels the click.
		if (e.Button == MouseButtons.Left && h != null && h.Enabled && h.Id == p && h.Act != null) h.Act();
		base.OnMouseUp(e);
	}

	/// <summary>
	/// Hover is cleared because the new screen registers different hotspots.
	/// </summary>
	void Go(Screen s) { screen = s; hover = null; Invalidate(); }
	void StartInstall() {
		// Nothing starts without at least one selected version.
		if (!versions.Any(v => v.Selected)) return;
		updating = kind != Kind.Fresh;
		removing = false;
		RunWhenRevitClosed(DoInstall);
	}
	void StartUninstall() { removing = true; RunWhenRevitClosed(DoUninstall); }

	void RunWhenRevitClosed(Action a) {
		// While Revit runs, the work is stored in `pending` and the wait screen polls for it.
		if (Core.RevitRunning()) { pending = a; Go(Screen.WaitRevit); return; }
		a();
	}

	void BeginWork(string first) {
		// Clears the previous run's progress and timestamps, so a retry starts again from zero.
		target = 0; shown = 0; status = first; workStarted = DateTime.Now; doneAt = DateTime.MinValue;
		film = removing ? -1 : 0;   // -1 keeps the film still during removal
		Go(Screen.Working);
	}

	void DoInstall() {
		// Each selected year starts as a waiting row.
		var years = versions.Where(v => v.Selected).Select(v => v.Year).ToList();
		rowState.Clear();
		foreach (var y in years) rowState[y] = 0;
		BeginWork("Preparing the files");
		// The install runs off the UI thread. Each progress call (fraction, year, phase) is posted
		// back with BeginInvoke, so form state is only changed on the UI thread.
		new Thread(() => {
			try {
				Core.Install(years, (f, y, phase) => BeginInvoke((Action)(() => {
					target = Math.Max(target, f);
					if (y > 0) {
						// A newly reported year marks any other row still installing as done, then
						// marks its own row as installing if it is waiting.
						foreach (var k in rowState.Keys.ToList()) if (k != y && rowState[k] == 1) rowState[k] = 2;
						if (rowState.ContainsKey(y) && rowState[y] == 0) rowState[y] = 1;
						status = "Setting up Pelvatra for Revit " + y;
					} else if (phase == "guide") {
						// The guide, learn and done phases all mark every row done.
						foreach (var k in rowState.Keys.ToList()) rowState[k] = 2;
						status = "Adding the getting-started guide";
					} else if (phase == "learn") {
						foreach (var k in rowState.Keys.ToList()) rowState[k] = 2;
						status = "Adding the Learn gallery";
					} else if (phase == "done") {
						foreach (var k in rowState.Keys.ToList()) rowState[k] = 2;
						status = "Finishing";
					}
				})));
				// Posted after Install returns. OnTick treats doneAt as the signal to let the film
				// run to its end.
				BeginInvoke((Action)(() => { target = 1.0; doneAt = DateTime.Now; }));
			} catch (Exception e) {
				Log.Write("install failed: " + e);
				// A failure shows Core.Friendly's text on the Error screen; the full exception
				// goes to the log.
				BeginInvoke((Action)(() => { error = Core.Friendly(e); Go(Screen.Error); }));
			}
		}) { IsBackground = true, Name = "Pelvatra install" }.Start();
	}
	void DoUninstall() {
		rowState.Clear();
		BeginWork("Removing Pelvatra from Revit");
		new Thread(() => {
			try {
				Core.Uninstall((f, y, p) => BeginInvoke((Action)(() => {
					// Removal has no rows; only the bar and the status line change.
					target = Math.Max(target, f);
					if (y > 0) status = "Removing Pelvatra from Revit " + y;
				})));
				BeginInvoke((Action)(() => { target = 1.0; doneAt = DateTime.Now; }));
			} catch (Exception e) {
				Log.Write("uninstall failed: " + e);
				BeginInvoke((Action)(() => { error = Core.Friendly(e); Go(Screen.Error); }));
			}
		}) { IsBackground = true, Name = "Pelvatra uninstall" }.Start();
	}

	// Drives the animations and polls for Revit to close.
	void OnTick(object sender, EventArgs e) {
		tick++;
		double now = clock.Elapsed.TotalSeconds;
		// The step is 30 ms on the first tick and clamped to 0–0.1 s afterwards, so a stalled
		// timer moves the film at most 0.1 s per tick.
		double dt = lastTick < 0 ? 0.03 : Math.Max(0, Math.Min(0.1, now - lastTick));
		lastTick = now;
		bool repaint = false;
		if (screen == Screen.WaitRevit) {
			// The spinner turns 9° per tick.
			spin = (spin + 9) % 360;
			repaint = true;
			// Poll until Revit has closed, then run the pending work.
			if (tick % 20 == 0 && !Core.RevitRunning() && pending != null) { var a = pending; pending = null; a(); return; }
		}
		if (screen == Screen.Working) {
			spin = (spin + 9) % 360;
			bool finished = doneAt != DateTime.MinValue;
			if (removing) {
				// The removal bar eases toward the reported progress, paced by
				// the time elapsed.
				double goal = Math.Min(target, (DateTime.Now - workStarted).TotalMilliseconds / 1400.0);
				shown += (goal - shown) * 0.18;
				// Removal finishes only once the bar is nearly full and 350 ms have passed since
				// the worker returned.
				finished = finished && shown > 0.995 && (DateTime.Now - doneAt).TotalMilliseconds > 350;
			} else {
				// During install the bar is the film's position, so it pauses wherever the film is
				// held.
				film = AdvanceFilm(Math.Max(0, film), dt, target, finished);
				shown = film / FilmLength;
				// An install finishes only when the worker is done and the film has reached its
				// end.
				finished = finished && film >= FilmLength;
			}
			if (finished) {
				shown = 1;
				// Restarting doneAt here starts the check-mark animation from the moment the
				// finished screen appears.
				doneAt = DateTime.Now;
				Go(removing ? Screen.Removed : Screen.Done);
				Log.Write(removing ? "removed" : "ready");
				return;
			}
			repaint = true;
		}
		if (screen == Screen.Done || screen == Screen.Removed) {
			// Hold the finished state a moment so the tick animation can finish.
			if ((DateTime.Now - doneAt).TotalMilliseconds < 900) repaint = true;
		}
		if (repaint) Invalidate();
		else if (WindowState != FormWindowState.Minimized && slides.Count > 0 && now < 1.2)
			Invalidate(new Rectangle(0, 0, D(SIDE), ClientSize.Height));
	}

	protected override void OnPaint(PaintEventArgs e) {
		// Paint events are clipped to the changed rectangle. When only the
		// left panel was invalidated, just that part is redrawn.
		if (painted && e.ClipRectangle.Right <= D(SIDE)) {
			var sg = e.Graphics;
			sg.SmoothingMode = SmoothingMode.AntiAlias;
			sg.PixelOffsetMode = PixelOffsetMode.HighQuality;
			sg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
			PaintSide(sg);
			using (var bp = new Pen(Color.FromArgb(70, 68, 62))) sg.DrawRectangle(bp, 0, 0, D(W0) - 1, D(H0) - 1);
			return;
		}
		PaintAll(e.Graphics);
		painted = true;
	}

	void PaintAll(Graphics g) {
		// Paint routines register hotspots and the Enter action again, so the previous screen's
		// entries are dropped first.
		hots.Clear(); primary = null;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.PixelOffsetMode = PixelOffsetMode.HighQuality;
		g.InterpolationMode = InterpolationMode.HighQualityBicubic;
		g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
		// Layers, bottom to top: background, sidebar, window buttons, the current screen, and the
		// border.
		using (var bg = new SolidBrush(Bg)) g.FillRectangle(bg, 0, 0, D(W0), D(H0));
		PaintSide(g);
		PaintChrome(g);
		switch (screen) {
			case Screen.Welcome: PaintWelcome(g); break;
			case Screen.WaitRevit: PaintWait(g); break;
			case Screen.Working: PaintWorking(g); break;
			case Screen.Done: PaintDone(g); break;
			case Screen.Error: PaintError(g); break;
			case Screen.UninstallConfirm: PaintUninstall(g); break;
			case Screen.Removed: PaintRemoved(g); break;
		}
		using (var border = new Pen(Color.FromArgb(70, 68, 62))) g.DrawRectangle(border, 0, 0, D(W0) - 1, D(H0) - 1);
	}

	void PaintSide(Graphics g) {
		// The film is darkened by a fixed gradient that is clear between 22% and 42% of the height
		// and heaviest at the bottom, where the text sits.
		var r = R(0, 0, SIDE, H0);
		PaintFilm(g, r);
		// The fixed gradient keeps the copy legible as quietly as possible.
		using (var b = new LinearGradientBrush(r, Color.Black, Color.Black, LinearGradientMode.Vertical)) {
			var cb = new ColorBlend();
			cb.Colors = new[] {
				Color.FromArgb(150, 12, 12, 11), Color.FromArgb(60, 12, 12, 11), Color.FromArgb(0, 12, 12, 11),
				Color.FromArgb(0, 12, 12, 11), Color.FromArgb(175, 12, 12, 11), Color.FromArgb(246, 14, 14, 13)
			};
			cb.Positions = new[] { 0f, 0.10f, 0.22f, 0.42f, 0.64f, 1f };
			b.InterpolationColors = cb;
			g.FillRectangle(b, r);
		}
		PaintFilmCaptions(g, r);
		// The image is scaled to 24 px tall, keeping its aspect; without it the name is drawn as
		// text.
		if (lockup != null) { int th = D(24); int tw = (int)(lockup.Width * th / (float)lockup.Height); g.DrawImage(lockup, D(28), D(354), tw, th); }
		else DrawText(g, "PELVATRA", fSemi, Gold, R(28, 352, 200, 30), false);
		using (var brush = new SolidBrush(GoldHi)) using (var f = new StringFormat()) {
			g.DrawString("Parametric architecture,", fTag, brush, D(28), D(408), f);
			// The second tagline line is placed 1.02 line heights below the first.
			g.DrawString("one click inside Revit.", fTag, brush, D(28), D(408) + fTag.GetHeight(g) * 1.02f, f);
		}
		Spaced(g, "REVIT 2024 – 2027  ·  WINDOWS 10 / 11", fEyebrow, Color.FromArgb(200, Mut),
			D(28), D(494), 1.6f * S);
	}

	void PaintChrome(Graphics g) {
		// Minimize and close are 46×34 px cells at the top-right corner.
		Rectangle min = R(W0 - 92, 0, 46, 34), close = R(W0 - 46, 0, 46, 34);
		// The red close highlight is suppressed while working.
		bool hm = hover == "min", hc = hover == "close" && !Busy;
		if (hm) using (var b = new SolidBrush(PanelHi)) g.FillRectangle(b, min);
		if (hc) using (var b = new SolidBrush(Color.FromArgb(196, 43, 28))) g.FillRectangle(b, close);
		using (var p = new Pen(hm ? Ink : Mut, Math.Max(1f, S))) g.DrawLine(p, min.X + min.Width / 2 - D(5), min.Y + min.Height / 2, min.X + min.Width / 2 + D(5), min.Y + min.Height / 2);
		using (var p = new Pen(hc ? Color.White : (Busy ? Line : Mut), Math.Max(1f, S))) {
			int cx = close.X + close.Width / 2, cy = close.Y + close.Height / 2, a = D(5);
			g.DrawLine(p, cx - a, cy - a, cx + a, cy + a);
			g.DrawLine(p, cx - a, cy + a, cx + a, cy - a);
		}
		hots.Add(new Hot { R = min, Id = "min", Act = () => WindowState = FormWindowState.Minimized });
		// Minimize stays enabled on every screen; close is disabled while working.
		hots.Add(new Hot { R = close, Id = "close", Act = Close, Enabled = !Busy });
	}

	// Welcome

	void PaintWelcome(Graphics g) {
		string v = "V.09";
		// A null label becomes empty, so the Update text falls back to "an earlier" copy.
		string installedLabel = string.IsNullOrEmpty(installed.Label) ? "" : installed.Label;
		string eyebrow = (kind == Kind.Update ? "UPDATE" : "SETUP") + "  ·  PELVATRA " + v;
		string title, body, action;
		switch (kind) {
			case Kind.Update:
				title = "Update Pelvatra";
				body = (installedLabel.Length > 0 ? "Pelvatra " + installedLabel + " is on this computer." : "An earlier Pelvatra is on this computer.") +
					" This update installs " + v + " for the Revit versions below. Your sign-in and settings stay as they are.";
				action = "Update";
				break;
			case Kind.Same:
				title = "Pelvatra is installed";
				body = "Pelvatra " + v + " is already on this computer. Reinstall it to repair its files, or remove it from Revit.";
				action = "Reinstall";
				break;
			case Kind.Newer:
				title = "A newer Pelvatra is installed";
				body = "This computer has Pelvatra " + installedLabel + ", which is newer than this setup (" + v + "). You can still install " + v + " if you need it.";
				action = "Install " + v;
				break;
			default:
				title = "Install Pelvatra for Revit";
				body = "Parametric facades, floor patterns, massing and AI tools, right inside Revit. Setup takes about a minute.";
				action = "Install";
				break;
		}

		int top = D(66);
		Spaced(g, eyebrow, fEyebrow, Gold, D(X0), top, 2.2f * S);
		top += D(20);
		top += SerifText(g, title, fTitle, Ink, new RectangleF(D(X0), top, D(CW), D(120))) + D(6);
		top += DrawText(g, body, fBody, Mut, new Rectangle(D(X0), top, D(CW), D(80)), true) + D(22);

		Spaced(g, "REVIT VERSIONS", fEyebrow, Dim, D(X0), top, 2.2f * S);
		top += D(20);
		// Two tiles per row, 60 px tall with 12 px gaps.
		int tw = (D(CW) - D(12)) / 2, th = D(60);
		for (int i = 0; i < versions.Count; i++) {
			// i % 2 picks the column and i / 2 the row; i = 3 lands in column 1, row 1.
			var rect = new Rectangle(D(X0) + (i % 2) * (tw + D(12)), top + (i / 2) * (th + D(12)), tw, th);
			PaintTile(g, rect, versions[i]);
		}
		// Advances past two tile rows.
		top += 2 * th + D(12) + D(16);
		DrawText(g, "Versions not found are set up too, so Pelvatra is ready if you install them later.", fSmall, Dim,
			new Rectangle(D(X0), top, D(CW), D(40)), true);
		top += D(19);
		DrawText(g, "Installs for your Windows user only. No administrator rights needed.", fSmall, Dim,
			new Rectangle(D(X0), top, D(CW), D(40)), true);

		bool any = versions.Any(v2 => v2.Selected);
		var goRect = R(W0 - 198, H0 - 84, 150, 44);
		// The button is drawn disabled when nothing is selected, and Enter is wired only when
		// something is.
		Button(g, goRect, action, true, "go", StartInstall, any);
		if (any) primary = StartInstall;
		// Same and Newer get an Uninstall button in place of the terms line; with nothing selected
		// a warning appears there instead.
		if (kind == Kind.Same || kind == Kind.Newer) {
			Button(g, R(W0 - 330, H0 - 84, 120, 44), "Uninstall", false, "uninstall", () => Go(Screen.UninstallConfirm));
		} else if (!any) {
			DrawText(g, "Choose at least one Revit version.", fSmall, Red, new Rectangle(D(X0), D(H0 - 72), D(262), D(40)), true);
		} else {
			// One sentence can wrap into the install button, so the terms link
			// moves below it when the full row does not fit.
			Rectangle termsArea = new Rectangle(D(X0), D(H0 - 79), D(260), D(40));
			const string termsBefore = "By installing, you agree to the Pelvatra ";
			const string termsLink = "Terms of Use";
			Size fitBefore = TextRenderer.MeasureText(g, termsBefore, fSmall, new Size(int.MaxValue, int.MaxValue),
				TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
			Size fitLink = TextRenderer.MeasureText(g, termsLink, fSmall, new Size(int.MaxValue, int.MaxValue),
				TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
			// Measured without padding: if both parts fit in 260 px they share a line; otherwise
			// the link drops below the text.
			if (fitBefore.Width + fitLink.Width <= termsArea.Width) {
				DrawText(g, termsBefore, fSmall, Dim, new Rectangle(termsArea.X, termsArea.Y + D(7), fitBefore.Width + 2, fitBefore.Height), false);
				Link(g, termsLink + ".", fSmall, new Point(termsArea.X + fitBefore.Width, termsArea.Y + D(7)), "terms", () => Core.Open("https://vendor-site.example/terms"));
			} else {
				DrawText(g, termsBefore.TrimEnd(), fSmall, Dim, new Rectangle(termsArea.X, termsArea.Y, termsArea.Width, fitBefore.Height), false);
				Link(g, termsLink + ".", fSmall, new Point(termsArea.X, termsArea.Y + fitBefore.Height + D(2)), "terms", () => Core.Open("https://vendor-site.example/terms"));
			}
		}
	}

	void PaintTile(Graphics g, Rectangle r, RevitVersion v) {
		// The hotspot id is "v" plus the year, which also drives the tile's hover look.
		string id = "v" + v.Year;
		bool h = hover == id;
		using (var rr = Round(r, D(10))) {
			using (var b = new SolidBrush(h ? PanelHi : Panel)) g.FillPath(b, rr);
			using (var p = new Pen(v.Selected ? Color.FromArgb(150, Gold) : Line, Math.Max(1f, S))) g.DrawPath(p, rr);
		}
		var box = new Rectangle(r.X + D(16), r.Y + (r.Height - D(18)) / 2, D(18), D(18));
		using (var br = Round(box, D(5))) {
			if (v.Selected) {
				using (var b = new LinearGradientBrush(box, GoldHi, GoldLo, LinearGradientMode.Vertical)) g.FillPath(b, br);
				using (var p = new Pen(GoldInk, 2f * S) {
					StartCap = LineCap.Round, EndCap = LineCap.Round,
					LineJoin = LineJoin.Round }) g.DrawLines(p, new[] {
					new PointF(box.X + D(4.5f), box.Y + D(9.5f)), new PointF(box.X + D(7.8f), box.Y + D(12.6f)), new PointF(box.X + D(13.5f), box.Y + D(5.8f)) });
			} else using (var p = new Pen(Mut, Math.Max(1f, 1.2f * S))) g.DrawPath(p, br);
		}
		int tx = r.X + D(46);
		DrawText(g, "Revit " + v.Year, fSemi, Ink, new Rectangle(tx, r.Y + D(10), r.Right - tx - D(8), D(22)), false);
		if (v.Found) {
			using (var b = new SolidBrush(Gold)) g.FillEllipse(b, tx, r.Y + D(39), D(6), D(6));
			DrawText(g, "Found on this PC", fSmall, Mut, new Rectangle(tx + D(12), r.Y + D(33), r.Right - tx - D(20), D(18)), false);
		} else DrawText(g, "Not found on this PC", fSmall, Dim, new Rectangle(tx, r.Y + D(33), r.Right - tx - D(8), D(18)), false);
		// A click flips Selected on the shared RevitVersion object, so the next paint updates the
		// Install button and the Enter action.
		hots.Add(new Hot { R = r, Id = id, Act = () => { v.Selected = !v.Selected; Invalidate(); } });
	}

	// Wait for Revit

	void PaintWait(Graphics g) {
		int y = D(70);
		// A pause symbol shows that setup is waiting.
		var ring = new Rectangle(D(X0), y, D(52), D(52));
		using (var p = new Pen(Color.FromArgb(120, Gold), 1.5f * S)) g.DrawEllipse(p, ring);
		using (var b = new SolidBrush(Gold)) {
			g.FillRectangle(b, ring.X + D(19), ring.Y + D(17), D(4), D(18));
			g.FillRectangle(b, ring.X + D(29), ring.Y + D(17), D(4), D(18));
		}
		y += D(72);
		y += SerifText(g, "Close Revit to continue", fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(6);
		y += DrawText(g, "Revit is open on this computer. Save your work and close every Revit window. Setup carries on by itself as soon as Revit is closed.",
			fBody, Mut, new Rectangle(D(X0), y, D(CW), D(90)), true) + D(26);
		Spinner(g, new Rectangle(D(X0), y + D(1), D(16), D(16)));
		DrawText(g, "Waiting for Revit to close", fBody, Ink, new Rectangle(D(X0 + 26), y - D(1), D(CW - 26), D(22)), false);

		// Back clears `pending`, so a later poll cannot start the work, and returns to the confirm
		// screen when removing.
		Button(g, R(W0 - 168, H0 - 84, 120, 44), "Back", false, "back", () => { pending = null; Go(startedForUninstall || removing ? Screen.UninstallConfirm : Screen.Welcome); });
	}

	// Working

	void PaintWorking(Graphics g) {
		string eyebrow = removing ? "UNINSTALL" : (updating ? "UPDATING" : "INSTALLING");
		string title = (removing ? "Removing Pelvatra" : (updating ? "Updating Pelvatra" : "Installing Pelvatra"));
		int y = D(66);
		Spaced(g, eyebrow + "  ·  PELVATRA V.09", fEyebrow, Gold, D(X0), y, 2.2f * S);
		y += D(20);
		y += SerifText(g, title, fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(6);
		var years = rowState.Keys.OrderBy(k => k).ToList();
		// During install the status line follows the bar via InstallStatus; removal shows the
		// worker's text.
		string st = removing ? status : InstallStatus(years);
		DrawText(g, st, fBody, Mut, new Rectangle(D(X0), y, D(CW - 60), D(24)), false);
		// Rounded percent of `shown`, which only reaches 100 when OnTick switches screens.
		string pct = ((int)Math.Round(shown * 100)).ToString() + "%";
		DrawText(g, pct, fBody, Ink, new Rectangle(D(CW + X0 - 60), y, D(60), D(24)), false, TextFormatFlags.Right);
		y += D(34);
		var bar = new Rectangle(D(X0), y, D(CW), D(6));
		using (var rr = Round(bar, bar.Height / 2)) using (var b = new SolidBrush(Line)) g.FillPath(b, rr);
		// At least 2% of the bar is filled, so the fill is visible from the start.
		int fw = (int)(bar.Width * Math.Max(0.02, Math.Min(1, shown)));
		if (fw > 0) using (var rr = Round(new Rectangle(bar.X, bar.Y, fw, bar.Height), bar.Height / 2))
		using (var b = new LinearGradientBrush(new Rectangle(bar.X - 1, bar.Y, bar.Width + 2, bar.Height), GoldLo, GoldHi, LinearGradientMode.Horizontal)) {
			g.FillPath(b, rr);
			// A gentle sheen travels across so a fill that moves slowly still looks alive.
			float sheen = bar.X + tick * 7f * S % (fw + D(120)) - D(60);
			var s = new RectangleF(sheen, bar.Y, D(60), bar.Height);
			using (var sb = new LinearGradientBrush(new RectangleF(sheen - 1, bar.Y, D(60) + 2, bar.Height),
				Color.FromArgb(0, 255, 248, 225), Color.FromArgb(0, 255, 248, 225), LinearGradientMode.Horizontal)) {
				var cb = new ColorBlend();
				cb.Colors = new[] { Color.FromArgb(0, 255, 248, 225), Color.FromArgb(110, 255, 248, 225), Color.FromArgb(0, 255, 248, 225) };
				cb.Positions = new[] { 0f, 0.5f, 1f };
				sb.InterpolationColors = cb;
				var oldClip = g.Clip; g.SetClip(rr); g.FillRectangle(sb, s); g.Clip = oldClip;
			}
		}
		y += D(30);

		for (int i = 0; i < years.Count; i++) {
			// Each row's icon and label come from RowShown, not straight from rowState.
			int year = years[i], st2 = RowShown(i, years);
			var line = new Rectangle(D(X0), y, D(CW), D(36));
			using (var sep = new Pen(Color.FromArgb(40, 39, 36))) g.DrawLine(sep, line.X, line.Bottom, line.Right, line.Bottom);
			var dot = new Rectangle(line.X, line.Y + D(10), D(16), D(16));
			if (st2 == 2) Tick(g, dot, Gold);
			else if (st2 == 1) Spinner(g, dot);
			else using (var p = new Pen(Line, 1.5f * S)) g.DrawEllipse(p, dot);
			DrawText(g, "Revit " + year, fBody, st2 == 0 ? Mut : Ink, new Rectangle(line.X + D(28), line.Y + D(7), D(200), D(22)), false);
			DrawText(g, st2 == 2 ? "Ready" : (st2 == 1 ? "Installing" : "Waiting"), fSmall,
				st2 == 2 ? Gold : (st2 == 1 ? Mut : Dim), new Rectangle(line.Right - D(120), line.Y + D(9), D(120), D(20)), false, TextFormatFlags.Right);
			y += D(36);
		}
	}

	int RowShown(int r, List<int> years) {
		// During removal the raw state is returned.
		int s = rowState[years[r]];
		if (removing) return s;
		// Rows share the band from 6% to 92% equally. Example with three years: each takes 0.2867,
		// so row 1 runs from 0.3467 to 0.6333.
		double from = RowsFrom + r * (RowsTo - RowsFrom) / years.Count;
		double till = from + (RowsTo - RowsFrom) / years.Count;
		// The lower of the worker's state and the bar's, so a row shows neither ahead of the
		// worker nor ahead of the bar.
		return Math.Min(s, shown >= till ? 2 : (shown >= from ? 1 : 0));
	}

	string InstallStatus(List<int> years) {
		// Follow the bar, not the installer, whose rows land in a burst.
		if (years.Count == 0 || shown < RowsFrom) return "Preparing the files";
		bool all = true;
		for (int i = 0; i < years.Count; i++) {
			int r = RowShown(i, years);
			if (r == 1) return "Setting up Pelvatra for Revit " + years[i];
			if (r != 2) all = false;
		}
		// While any row still shows waiting, the worker's own status text is used.
		if (!all) return status;
		// With a guide, its line shows until 96%.
		if (hasGuide && shown < 0.96) return "Adding the getting-started guide";
		return "Finishing";
	}

	// Done

	void PaintDone(Graphics g) {
		// Animation phase from 0 to 1 over the 650 ms since the finished screen appeared.
		double age = Math.Min(1, (DateTime.Now - doneAt).TotalMilliseconds / 650.0);
		CheckCircle(g, new Rectangle(D(X0), D(58), D(54), D(54)), age, Gold);
		int y = D(58) + D(72);
		// Any run that was not a fresh install gets the "updated" wording and shorter steps.
		bool fresh = !updating;
		y += SerifText(g, fresh ? "Pelvatra is ready" : "Pelvatra is updated", fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(4);
		y += DrawText(g, fresh ? "Open Revit and you'll find the Pelvatra tab in the ribbon." : "Open Revit to use Pelvatra V.09. Your sign-in and settings are kept.",
			fBody, Mut, new Rectangle(D(X0), y, D(CW), D(60)), true) + D(18);

		var steps = fresh ? new[] {
			new[] { "Open Revit", "If Revit asks about Pelvatra, choose Always Load." },
			new[] { "Sign in", "Click any tool on the Pelvatra tab and sign in with your e-mail." },
			new[] { "Start designing", "Facades, floor patterns, massing and more, in a few clicks." }
		} : new[] {
			new[] { "Open Revit", "If Revit asks about Pelvatra, choose Always Load." },
			new[] { "Keep designing", "Everything you built with Pelvatra stays in your Revit models." }
		};
		int sh = D(50);
		// The panel's height fits 50 px per step plus 12 px of padding.
		var box = new Rectangle(D(X0), y, D(CW), steps.Length * sh + D(12));
		using (var br = Round(box, D(12))) {
			using (var b = new SolidBrush(Panel)) g.FillPath(b, br);
			using (var p = new Pen(Line, Math.Max(1f, S))) g.DrawPath(p, br);
		}
		for (int i = 0; i < steps.Length; i++) {
			int sy = box.Y + D(6) + i * sh;
			if (i > 0) using (var p = new Pen(Color.FromArgb(44, 43, 40))) g.DrawLine(p, box.X + D(56), sy, box.Right - D(16), sy);
			var num = new Rectangle(box.X + D(16), sy + D(13), D(24), D(24));
			using (var p = new Pen(Color.FromArgb(170, Gold), 1.2f * S)) g.DrawEllipse(p, num);
			DrawText(g, (i + 1).ToString(), fBadge, Gold, num, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			DrawText(g, steps[i][0], fBtn, Ink, new Rectangle(box.X + D(56), sy + D(7), box.Width - D(70), D(20)), false);
			DrawText(g, steps[i][1], fSmall, Mut, new Rectangle(box.X + D(56), sy + D(26), box.Width - D(70), D(20)), false);
		}
		y = box.Bottom + D(16);
		int lx = D(X0);
		// Link returns its width, which places the next link 18 px after it.
		if (hasGuide) lx += Link(g, "Getting started guide", fSmall, new Point(lx, y), "guide", () => Core.Open(Path.Combine(Core.Home, "Installation-Guide.html"))) + D(18);
		Link(g, "vendor-site.example", fSmall, new Point(lx, y), "site", () => Core.Open("https://vendor-site.example/"));

		// The newest selected version with a known executable; without one, only Finish is
		// offered.
		var best = versions.Where(v => v.Selected && !string.IsNullOrEmpty(v.Exe)).OrderByDescending(v => v.Year).FirstOrDefault();
		if (best != null) {
			// Starts Revit and closes setup.
			Action open = () => { Core.StartRevit(best.Exe); Close(); };
			var openRect = R(W0 - 218, H0 - 84, 170, 44);
			Button(g, openRect, "Open Revit " + best.Year, true, "open", open);
			Button(g, R(W0 - 330, H0 - 84, 100, 44), "Close", false, "close2", Close);
			primary = open;
		} else {
			var finish = R(W0 - 178, H0 - 84, 130, 44);
			Button(g, finish, "Finish", true, "finish", Close);
			primary = Close;
		}
	}

	void PaintError(Graphics g) {
		// Error
		int y = D(70);
		var ring = new Rectangle(D(X0), y, D(52), D(52));
		using (var p = new Pen(Red, 1.6f * S)) g.DrawEllipse(p, ring);
		using (var b = new SolidBrush(Red)) {
			g.FillRectangle(b, ring.X + D(24.5f), ring.Y + D(13), D(3), D(17));
			g.FillEllipse(b, ring.X + D(24), ring.Y + D(34), D(4), D(4));
		}
		y += D(72);
		y += SerifText(g, "Setup couldn't finish", fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(6);
		y += DrawText(g, error, fBody, Mut, new Rectangle(D(X0), y, D(CW), D(120)), true) + D(16);
		DrawText(g, "The details are saved in " + Log.FilePath.Replace(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%AppData%"),
			fSmall, Dim, new Rectangle(D(X0), y, D(CW), D(40)), true);

		// Retry repeats the same kind of run, including the check for a running Revit.
		Action retry = () => { if (removing) StartUninstall(); else StartInstall(); };
		Button(g, R(W0 - 178, H0 - 84, 130, 44), "Try again", true, "retry", retry);
		Button(g, R(W0 - 290, H0 - 84, 100, 44), "Close", false, "close2", Close);
		primary = retry;
	}

	void PaintUninstall(Graphics g) {
		// Uninstall
		int y = D(66);
		// Falls back to V.09 when no installed label exists.
		Spaced(g, "UNINSTALL  ·  PELVATRA " + (installed.Label.Length > 0 ? installed.Label : "V.09"), fEyebrow, Gold, D(X0), y, 2.2f * S);
		y += D(20);
		y += SerifText(g, "Remove Pelvatra", fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(6);
		y += DrawText(g, "Pelvatra will be removed from Revit on this computer. Your Revit projects, and everything you built with Pelvatra, stay exactly as they are.",
			fBody, Mut, new Rectangle(D(X0), y, D(CW), D(100)), true) + D(20);
		DrawText(g, "You can install Pelvatra again at any time from vendor-site.example.", fSmall, Dim,
			new Rectangle(D(X0), y, D(CW), D(40)), true);

		Action remove = StartUninstall;
		Button(g, R(W0 - 178, H0 - 84, 130, 44), "Remove", true, "remove", remove);
		// Cancel closes the window when it was opened for removal, or goes back to Welcome
		// otherwise.
		Button(g, R(W0 - 290, H0 - 84, 100, 44), "Cancel", false, "cancel", () => { if (startedForUninstall) Close(); else Go(Screen.Welcome); });
		primary = remove;
	}

	void PaintRemoved(Graphics g) {
		double age = Math.Min(1, (DateTime.Now - doneAt).TotalMilliseconds / 650.0);
		CheckCircle(g, new Rectangle(D(X0), D(70), D(54), D(54)), age, Gold);
		int y = D(70) + D(72);
		y += SerifText(g, "Pelvatra was removed", fTitle, Ink, new RectangleF(D(X0), y, D(CW), D(100))) + D(6);
		DrawText(g, "Thank you for using Pelvatra. You can install it again at any time from vendor-site.example.",
			fBody, Mut, new Rectangle(D(X0), y, D(CW), D(80)), true);
		Button(g, R(W0 - 178, H0 - 84, 130, 44), "Close", true, "close2", Close);
		primary = Close;
	}

	// Small controls, so every form shares the same look

	void Button(Graphics g, Rectangle r, string text, bool isPrimary, string id, Action act, bool enabled = true) {
		// A disabled button ignores hover and press for its look.
		bool h = enabled && hover == id, pr = enabled && pressed == id;
		using (var p = Round(r, r.Height / 2)) {
			if (isPrimary) {
				if (enabled)
					for (int i = 3; i >= 1; i--) {      // a soft, diffuse warm glow
						var gr = Rectangle.Inflate(r, D(i * 2), D(i * 2)); gr.Offset(0, D(3));
						using (var gp = Round(gr, gr.Height / 2))
						using (var b = new SolidBrush(Color.FromArgb(h ? 14 : 9, Gold))) g.FillPath(b, gp);
					}
				// Top and bottom colours of the fill, picked by state: disabled, pressed, hovered,
				// or normal.
				Color t = !enabled ? Color.FromArgb(70, 66, 58) : pr ? GoldLo : h ? Color.FromArgb(248, 226, 172) : GoldHi;
				Color f = !enabled ? Color.FromArgb(58, 55, 49) : pr ? Color.FromArgb(170, 132, 70) : h ? Gold : GoldLo;
				using (var b = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), t, f, LinearGradientMode.Vertical)) g.FillPath(b, p);
				DrawText(g, text, fBtn, enabled ? GoldInk : Color.FromArgb(120, 114, 104), r, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			} else {
				if (h || pr) using (var b = new SolidBrush(pr ? Panel : PanelHi)) g.FillPath(b, p);
				using (var pen = new Pen(h ? Color.FromArgb(90, 88, 82) : Line, Math.Max(1f, S))) g.DrawPath(pen, p);
				DrawText(g, text, fBtn, Ink, r, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			}
		}
		// Registered even when disabled, so it still blocks the window drag; Enabled = false stops
		// the click.
		hots.Add(new Hot { R = r, Id = id, Act = act, Enabled = enabled });
	}

	int Link(Graphics g, string text, Font f, Point at, string id, Action act) {
		// Returns the measured width, which callers use to place what follows on the same line.
		var sz = TextRenderer.MeasureText(g, text, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
		bool h = hover == id;
		var r = new Rectangle(at.X, at.Y, sz.Width, sz.Height);
		DrawText(g, text, f, h ? GoldHi : Gold, new Rectangle(r.X, r.Y, r.Width + D(2), r.Height), false);
		using (var p = new Pen(Color.FromArgb(h ? 230 : 110, Gold), Math.Max(1f, S))) g.DrawLine(p, r.X, r.Bottom + D(1), r.Right, r.Bottom + D(1));
		// The hit area is 2 px wider and 3 px taller on each side than the text.
		hots.Add(new Hot { R = Rectangle.Inflate(r, D(2), D(3)), Id = id, Act = act });
		return sz.Width;
	}

	// A 100-degree arc that turns around a faint track.
	void Spinner(Graphics g, Rectangle r) {
		using (var track = new Pen(Line, 2f * S)) g.DrawEllipse(track, r);
		// A 100° arc starting at `spin`, which OnTick advances.
		using (var arc = new Pen(Gold, 2f * S) { StartCap = LineCap.Round, EndCap = LineCap.Round })
			g.DrawArc(arc, r, spin, 100);
	}

	void Tick(Graphics g, Rectangle r, Color c) {
		// A faint disc with a three-point tick inside it, placed by fractions of r.
		using (var b = new SolidBrush(Color.FromArgb(40, c))) g.FillEllipse(b, r);
		using (var p = new Pen(c, 1.8f * S) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
			g.DrawLines(p, new[] {
				new PointF(r.X + r.Width * .27f, r.Y + r.Height * .53f),
				new PointF(r.X + r.Width * .44f, r.Y + r.Height * .69f),
				new PointF(r.X + r.Width * .74f, r.Y + r.Height * .34f) });
	}

	// Ring grows, fills, and the tick draws last.
	void CheckCircle(Graphics g, Rectangle r, double t, Color c) {
		// Cubic ease-out: t = 0.5 gives e = 0.875. The ring sweeps 360 × e from the top.
		float e = (float)(1 - Math.Pow(1 - t, 3));
		using (var b = new SolidBrush(Color.FromArgb((int)(28 * e), c))) g.FillEllipse(b, r);
		using (var p = new Pen(Color.FromArgb(200, c), 1.6f * S)) g.DrawArc(p, r, -90, 360 * e);
		if (e <= 0.35f) return;
		// The tick starts once e passes 0.35. Its first 40% draws the short stroke and the rest
		// the long one. Example: e = 0.675 gives ct = 0.5, so the short stroke is done and 1/6 of
		// the long one is drawn.
		float ct = (float)Math.Min(1, (e - 0.35f) / 0.65f);		// the tick's own phase
		var a = new PointF(r.X + r.Width * .29f, r.Y + r.Height * .52f);
		var mid = new PointF(r.X + r.Width * .44f, r.Y + r.Height * .67f);
		var b2 = new PointF(r.X + r.Width * .72f, r.Y + r.Height * .36f);
		using (var p = new Pen(c, 2.6f * S) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
			if (ct < 0.4f) g.DrawLine(p, a, Lerp(a, mid, ct / 0.4f));
			else g.DrawLines(p, new[] { a, mid, Lerp(mid, b2, (ct - 0.4f) / 0.6f) });
		}
	}
	static PointF Lerp(PointF a, PointF b, float t) { return new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t); }

	static GraphicsPath Round(Rectangle r, int rad) {
		var p = new GraphicsPath();
		// The corner diameter is capped at the shorter side, so a radius of half the height gives
		// a pill shape; it is at least 1.
		int dd = Math.Max(1, Math.Min(rad * 2, Math.Min(r.Width, r.Height)));
		p.AddArc(r.X, r.Y, dd, dd, 180, 90);
		p.AddArc(r.Right - dd, r.Y, dd, dd, 270, 90);
		p.AddArc(r.Right - dd, r.Bottom - dd, dd, dd, 0, 90);
		p.AddArc(r.X, r.Bottom - dd, dd, dd, 90, 90);
		p.CloseFigure();
		return p;
	}

	// GDI text keeps ClearType; each draw gets its full height so nothing clips.
	int DrawText(Graphics g, string s, Font f, Color c, Rectangle r, bool wrap, TextFormatFlags extra = 0) {
		// Wrapped text breaks at words; single-line text is cut with an ellipsis.
		TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | extra |
			(wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
		// When wrapping, measurement has no height limit, so the full wrapped height is known.
		var sz = TextRenderer.MeasureText(g, s, f, new Size(r.Width, wrap ? int.MaxValue : r.Height), flags);
		// Vertically centred text keeps r. Other text gets a box grown to the measured height plus
		// 2 px, and the measured height is returned so callers can stack lines.
		var box = (extra & TextFormatFlags.VerticalCenter) != 0 ? r
			: new Rectangle(r.X, r.Y, r.Width, Math.Max(sz.Height + 2, wrap ? 0 : r.Height));
		TextRenderer.DrawText(g, s, f, box, c, flags);
		return sz.Height;
	}

	// Serif headings are drawn with GDI+ and return their measured height.
	int SerifText(Graphics g, string s, Font f, Color c, RectangleF r) {
		using (var b = new SolidBrush(c)) using (var sf = new StringFormat()) {
			// Measured at the column width; the draw box adds 1 px on each side and 2 px of
			// height, and the rounded-up height is returned for stacking.
			SizeF m = g.MeasureString(s, f, (int)r.Width, sf);
			g.DrawString(s, f, b, new RectangleF(r.X - D(1), r.Y, r.Width + D(2), m.Height + 2), sf);
			return (int)Math.Ceiling(m.Height);
		}
	}

	// Small titles are drawn letter by letter with extra tracking.
	static void Spaced(Graphics g, string s, Font f, Color c, float x, float y, float spacing) {
		using (var b = new SolidBrush(c)) using (var sf = (StringFormat)StringFormat.GenericTypographic.Clone()) {
			// GDI+ trims trailing spaces by default, so separate words need their gap preserved.
			sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			// Each character advances by its own measured width plus `spacing`, with the
			// typographic format removing the default padding.
			foreach (char ch in s) {
				string one = ch.ToString();
				g.DrawString(one, f, b, x, y, sf);
				x += g.MeasureString(one, f, PointF.Empty, sf).Width + spacing;
			}
		}
	}

	// One PNG per screen, drawn at the authored size unless ForceScale says otherwise.
	public static void RenderScreens(string dir) {
		Directory.CreateDirectory(dir);
		if (ForceScale <= 0) ForceScale = 1;
		using (var f = new SetupForm(false)) {
			// The selected years are seeded as waiting rows, so the Working image shows its list.
			foreach (var y in f.versions.Where(v => v.Selected)) f.rowState[y.Year] = 0;
			// One image per Screen value, named after that value.
			foreach (Screen s in Enum.GetValues(typeof(Screen))) {
				f.screen = s;
				using (var bmp = new Bitmap(f.D(W0), f.D(H0)))
				using (var g = Graphics.FromImage(bmp)) {
					f.PaintAll(g);
					bmp.Save(Path.Combine(dir, s + ".png"), ImageFormat.Png);
				}
			}
		}
	}

	/// <summary>
	/// Src is the loaded image and Img the copy pre-scaled by PrepareFilm. Z0 and Z1 are zooms, and
	/// X/Y are centre fractions for the start and end of the slide's motion.
	/// </summary>
	class Slide {
		public Image Src;
		public Bitmap Img;
		public string Label;
		public float Z0, Z1, X0, Y0, X1, Y1;
	}

	/// <summary>
	/// A clickable rectangle with an id used for hover and press, its action, and whether it
	/// responds.
	/// </summary>
	class Hot {
		public Rectangle R;
		public string Id;
		public Action Act;
		public bool Enabled = true;
	}
}
}
