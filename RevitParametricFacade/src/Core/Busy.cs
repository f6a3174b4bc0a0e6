using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

using System.Windows.Forms;
using Drawing = System.Drawing;
using WF = System.Windows.Forms;

namespace RevitParametricFacade.Core
{
	// One shared progress window. Its bar only ever grows rightwards, and it keeps one elapsed
	// timer across every step. A step with a known total moves the bar by "count of total". A
	// step that only sends plain lines gets a share of what is left each time its line changes.
	// When the work finishes, the bar is full (Hide).
	public static class Busy
	{
		static WF.Form form;

		static WF.Label label, pct, time;

		static WF.Panel bar, fill;

		static DateTime started, firstKnown;

		static DateTime last = DateTime.MinValue;

		static bool known, windowSet;

		static string lastKey;

		static double frac = 0, firstFrac = 0, lo = 0, hi = 0.97;

		static readonly Regex OfN = new Regex("(\\d[\\d,]*)\\s*/\\s*(\\d[\\d,]*)");

		static readonly Regex Pc = new Regex("(\\d+(?:\\.\\d+)?)\\s*%");

		static readonly Regex Digits = new Regex("\\d[\\d,.]*");

		// What we have earned so far, between 0 and 1.
		public static double Current { get { return known ? frac : 0; } }

		// True when a progress window is up and on screen.
		public static bool Visible
		{
			get { try { return form != null && !form.IsDisposed && form.Visible; } catch { return false; } }
		}

		// ---- Hold: keep ONE window up across several round trips as one piece of work ------
		// While held, Release leaves the window up and the progress already earned is kept.
		// The closing Hide releases it.
		static int hold = 0;

		/// <summary>
		/// The count never drops below zero, so an extra Hold(false) cannot leave later holds
		/// unbalanced.
		/// </summary>
		public static void Hold(bool on) { hold = Math.Max(0, hold + (on ? 1 : -1)); }

		/// <summary>
		/// While any hold is open, Release leaves the window up and keeps the progress already
		/// earned.
		/// </summary>
		public static void Release() { if (hold == 0) Hide(); }

		// How far the number may climb before the work says it is done.
		const double Cap = 0.97;

		public static void Show(string text)
		{
			try
			{
				if (form == null || form.IsDisposed)
				{
					form = new WF.Form { FormBorderStyle = WF.FormBorderStyle.None, StartPosition = WF.FormStartPosition.CenterScreen, Size = new Drawing.Size(460, 118), TopMost = true, ShowInTaskbar = false, BackColor = Drawing.Color.FromArgb(18, 18, 17) };
					var mark = new PictureBox { Size = new Drawing.Size(20, 20), Location = new Drawing.Point(18, 8), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Drawing.Color.FromArgb(18, 18, 17) };
					try { mark.Image = RevitParametricFacade.UI.Brand.Mark(72); } catch { }
					pct = new WF.Label { ForeColor = Drawing.Color.FromArgb(200, 168, 108), Font = new Drawing.Font("Segoe UI Semibold", 11f), AutoSize = false, TextAlign = Drawing.ContentAlignment.MiddleRight, Size = new Drawing.Size(120, 22), Location = new Drawing.Point(322, 8) };
					label = new WF.Label { ForeColor = Drawing.Color.FromArgb(244, 239, 230), Font = new Drawing.Font("Segoe UI", 10f), AutoSize = false, Size = new Drawing.Size(424, 40), Location = new Drawing.Point(18, 34), AutoEllipsis = true };
					bar = new WF.Panel { BackColor = Drawing.Color.FromArgb(52, 50, 46), Size = new Drawing.Size(424, 8), Location = new Drawing.Point(18, 80) };
					fill = new WF.Panel { BackColor = Drawing.Color.FromArgb(200, 168, 108), Size = new Drawing.Size(0, 8), Location = new Drawing.Point(0, 0) };
					bar.Controls.Add(fill);
					time = new WF.Label { ForeColor = Drawing.Color.FromArgb(150, 146, 138), Font = new Drawing.Font("Segoe UI", 8f), AutoSize = false, Size = new Drawing.Size(424, 18), Location = new Drawing.Point(18, 92) };
					form.Controls.Add(mark);
					form.Controls.Add(pct);
					form.Controls.Add(label);
					form.Controls.Add(bar);
					form.Controls.Add(time);
					RevitParametricFacade.UI.HiDpi.Fit(form);
				}
				// Only a window that is not yet on screen starts a fresh clock, so a Show on a
				// visible window keeps its time and bar.
				if (!form.Visible) Reset();
				label.Text = text;
				// The opening line only records its key here, so it is not taken as a changed line
				// that moves the bar.
				Read(text, true);
				Paint();
				if (!form.Visible) form.Show();
				form.Refresh();
				last = DateTime.UtcNow;
			}
			catch { }
		}

		// A fresh window starts a fresh clock and empties the bar.
		static void Reset()
		{
			started = DateTime.UtcNow;
			frac = 0;
			firstFrac = 0;
			known = false;
			lo = 0; hi = Cap;
			windowSet = false;
			lastKey = null;
		}

		public static void Step(string text)
		{
			try
			{
				if (!Visible) return;                // hidden work must not put a window back up

				// Read FIRST: the counter keeps up even when the drawing below is skipped or fails.
				Read(text, false);                   // a new room moves the bar on

				// Throttled: repainting on every single line made a long pass cost more than the
				// pass itself.
				if ((DateTime.UtcNow - last).TotalMilliseconds < 120) return;
				label.Text = text;
				Paint();
				form.Refresh();
				last = DateTime.UtcNow;
			}
			catch { }
		}

		// A known total: `done` of `total`. The bar is the calibrated truth then, not an estimate.
		public static void Percent(double f, string text = null)
		{
			try
			{
				// Without text, a hidden window stays hidden; with text, it is opened first.
				if (!Visible) { if (text == null) return; Show(text); }
				Advance(f);
				// A counted step retires any guessed window: it has told us exactly how far it has
				// got, so nothing is left to hedge about.
				lo = frac; hi = Cap; windowSet = false; lastKey = null;
				if (text != null) label.Text = text;
				// The final report of 1 always paints, even inside the throttle, so completion is
				// shown.
				if ((DateTime.UtcNow - last).TotalMilliseconds >= 80 || f >= 1) { Paint(); form.Refresh(); last = DateTime.UtcNow; }
			}
			catch { }
		}

		// An unknown total: the caller commits to this step now. From `from` to `to` is what it
		// takes, and a count read from the next lines moves the bar within that window.
		public static void Stage(double from, double to, string text = null)
		{
			try
			{
				if (!Visible) { if (text == null) return; Show(text); }
				Advance(from);
				// The window is held between the current fraction and Cap, so it is never inverted
				// and never reaches full.
				lo = frac; hi = Math.Max(lo, Math.Min(Cap, to)); windowSet = true; lastKey = null;
				if (text != null) { label.Text = text; Paint(); form.Refresh(); last = DateTime.UtcNow; }
			}
			catch { }
		}

		public static void Tick()
		{
			try
			{
				if (!Visible) return;
				// An idle refresh that mainly updates the elapsed and time-left text.
				if ((DateTime.UtcNow - last).TotalMilliseconds < 250) return;
				Paint(); form.Refresh(); last = DateTime.UtcNow;
			}
			catch { }
		}

		// The fraction only ever moves forward: a report that says less than the bar already
		// shows leaves it where it is.
		static void Advance(double f)
		{
			f = Math.Max(0, Math.Min(1, f));
			// The time-left estimate is measured from this first known moment.
			if (!known) { known = true; firstKnown = DateTime.UtcNow; firstFrac = 0; }
			if (f > frac) frac = f;
		}

		static void Read(string text, bool first)
		{
			if (string.IsNullOrEmpty(text)) return;
			Match m = OfN.Match(text);
			double n, total;
			// "130 / 176 rooms"
			if (m.Success && double.TryParse(m.Groups[1].Value.Replace(",", ""), out n) && double.TryParse(m.Groups[2].Value.Replace(",", ""), out total) && total > 0)
			{
				// Digits become "#", so "130 / 176 rooms" and "131 / 176 rooms" share a key and
				// only a change of wording opens a new window.
				string key = Digits.Replace(text, "#");
				// A fresh counted line is a fresh claim. Where a window has been promised (Stage),
				// the count fills that window. Where nothing is promised, the new count gets 85
				// percent from an empty bar, or three fifths of the rest otherwise.
				if (key != lastKey)
				{
					if (!windowSet)
					{
						lo = frac;
						// With frac 0.5, hi is 0.5 + 0.47 * 0.6 = 0.782. From an empty bar it is
						// 0.85.
						hi = frac < 0.01 ? 0.85 : lo + (Cap - lo) * 0.6;
					}
					// A Stage window serves only the first counted line that follows it. Later new
					// wordings get a computed window.
					windowSet = false;
					lastKey = key;
				}
				// With lo 0.2, hi 0.6 and 130 / 176, the bar goes to 0.2 + 0.4 * 0.739 ≈ 0.495. A
				// count above its total is held at hi.
				Advance(lo + (hi - lo) * Math.Min(1, n / total));
				return;
			}
			// A real percentage, anywhere on the line: "100 rooms - 50.0%"
			m = Pc.Match(text);
			if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out n))
			{
				// Even "100%" stops at Cap, so only Hide shows the bar full.
				Advance(Math.Min(Cap, n / 100.0));
				lastKey = null;
				return;
			}
			// No counter at all, but a line that differs from the one just shown: the step has
			// moved on, so the bar takes a share of what is left. Digits are stripped before the
			// lines are compared.
			string dk = Digits.Replace(text, "#");
			// Plain lines move nothing until a fraction is known. The opening line in Show never
			// counts as a change.
			if (!first && dk != lastKey && known)
			{
				// With frac 0.5, the bar goes to 0.5 + 0.47 * 0.15 ≈ 0.57, so repeated changes
				// approach Cap but never reach it.
				Advance(frac + (Cap - frac) * 0.15);
				lo = frac;
			}
			lastKey = dk;
		}

		static void Paint()
		{
			if (fill != null)
			{
				// The fraction only means something once a total has been seen; until then the bar stays
				// empty.
				double f = Math.Min(1, frac);
				fill.Width = known ? (int)Math.Round(bar.Width * f) : 0;
				pct.Text = known ? (Math.Floor(f * 100)).ToString("0") + " %" : "";
				// Sized to the number rather than left to a fixed width and cut off at large type.
				try
				{
					// The widest text, "100 %", is measured so the label keeps one width as the
					// number changes.
					Drawing.Size tsz = TextRenderer.MeasureText("100 %", pct.Font);
					pct.Width = tsz.Width + 8; pct.Height = Math.Max(pct.Height, tsz.Height + 2);
					pct.Left = bar.Right - pct.Width;
				}
				catch { }
				double el = (DateTime.UtcNow - started).TotalSeconds;
				// For example, 125 seconds shows as "2 min 05 s".
				string elapsed = el < 60 ? el.ToString("0") + " s" : ((int)(el / 60)).ToString() + " min " + ((int)(el % 60)).ToString("00") + " s";
				string left = "";
				double since = (DateTime.UtcNow - firstKnown).TotalSeconds;
				double earned = f - firstFrac;
				if (known && f > 0.08 && f < Cap && since > 3 && earned > 0.03)
				{
					// firstFrac is always 0, so earned equals f. After 20 s at 0.4, this gives 20
					// / 0.4 * 0.6 = 30 s, rounded to steps of 5 s below one minute.
					double secs = since / earned * (1 - f);
					left = "  ·  about " + (secs < 60 ? (Math.Max(1, Math.Round(secs / 5) * 5)).ToString("0") + " s" : Math.Ceiling(secs / 60).ToString() + " min") + " left";
				}
				time.Text = elapsed + left;
			}
		}

		public static void Hide()
		{
			try
			{
				// Released by whoever called, which may not be the last to hold it.
				hold = 0;
				// The bar fills to 100 % only when a fraction was ever known. Otherwise it hides
				// empty.
				if (form != null && !form.IsDisposed && form.Visible && known) { frac = 1; Paint(); form.Refresh(); }
				if (form != null && !form.IsDisposed) form.Hide();
				Reset();
			}
			catch { }
		}
	}
}
