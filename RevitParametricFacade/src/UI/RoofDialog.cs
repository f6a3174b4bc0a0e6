/*
 * Lets the user pick a roof family, type and style and tune its shape over a set of captured
 * walls, with a live 3D preview that can be orbited. The three combos cascade: a family refills
 * the type list, a type loads its first example style, and a style loads that example merged with
 * the captured wall geometry. LoadP pushes a parameter set into the controls and Read pulls one
 * back out. The syncing and Loading flags keep the change handlers from reacting while code sets
 * controls. Draw rebuilds the meshes only when the serialized parameters change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
	public class RoofDialog : DialogBase
	{
		/// <summary>
		/// Order matters: cGroup indexes into this array, and FillKinds and LoadP match a kind's
		/// group to a label by StartsWith, so a group name must be a prefix of its label.
		/// </summary>
		private static readonly string[] Groups = new[] { "Revit roofs (walls attach)", "Sloped", "Faceted", "Organic" };

		public RoofParameters Result;
		private readonly Orbit orbit = new Orbit();
		private RoofParameters basis;
		private ComboBox cEx, cGroup, cKind, cType, cMat, cWallMat;
		private NumericUpDown nSlope, nRise, nOver, nThick, nModule, nWaves, nBreak, nDir, nSeed;
		private CheckBox chkAttach;
		private Label typeNote;
		/// <summary>
		/// True while code sets combos, so their SelectedIndexChanged handlers do nothing.
		/// </summary>
		private bool syncing;
		private Mesh3 cacheRoof, cacheFill;
		/// <summary>
		/// Serialized parameters behind cacheRoof and cacheFill; null forces a rebuild on the next
		/// Draw.
		/// </summary>
		private string cacheKey;

		protected override int PreviewHeight { get { return 300; } }

		public RoofDialog(RoofParameters init, List<MaterialInfo> mats, List<string> roofTypes, string title) : base(title ?? "Roofs", "Complex roofs on your walls · Revit sloped roofs, faceted and organic roofs · the walls go up to the roof", title == "Edit roof" ? "Update roof" : "Create roof", mats)
		{
			basis = init ?? new RoofParameters();
			// The select-bar callback copies the controls into Result before closing with OK.
			SelectBar("Select the walls", "", delegate() { OnAccept(); DialogResult = DialogResult.OK; Close(); });
			UpdateStatus();

			var g1 = Section("1 · Type and style");
			cGroup = Combo(g1, "1  Family", Groups, true);
			cKind = Combo(g1, "2  Roof type", new[] { "" }, true);
			var exNames = new List<string>();
			exNames.Add("Custom");
			exNames.AddRange(RoofModel.Examples.Keys);
			cEx = Combo(g1, "3  Style", exNames.ToArray(), true); cEx.MaxDropDownItems = 24;

			var g2 = Section("2 · Shape");
			nSlope = Num(g2, "Slope (°)", 1, 80, 1, 1);
			nRise = Num(g2, "Rise (m)", 0.1m, 60, 2, 0.1m);
			nBreak = Num(g2, "Steep part (%)", 10, 95, 0, 5);
			nModule = Num(g2, "Module (m)", 0.5m, 50, 2, 0.25m);
			nWaves = Num(g2, "Waves", 0.25m, 20m, 2, 0.25m);
			nDir = Num(g2, "Turn the pattern (°)", -180, 180, 0, 15);
			nSeed = Num(g2, "Variation (seed)", 0, 9999, 0, 1);

			var g3 = Section("3 · Edges and thickness");
			nOver = Num(g3, "Overhang (m)", 0, 10, 2, 0.1m);
			nThick = Num(g3, "Roof thickness (m)", 0.05m, 3, 2, 0.05m);
			chkAttach = Check(g3, "Walls go up to the roof (attach)");

			var g4 = Section("4 · Type and materials");
			cType = Combo(g4, "Revit roof type", (roofTypes != null && roofTypes.Count > 0) ? roofTypes.ToArray() : new[] { "(default)" }, true);
			typeNote = Note(g4, "", 30);
			cMat = MaterialCombo(g4, "Roof material (type parameter)");
			cWallMat = MaterialCombo(g4, "Wall infill material (type parameter)");

			// Passing -1 makes FillKinds also load the first style of the new family's first type.
			cGroup.SelectedIndexChanged += delegate { if (!syncing) FillKinds(-1); };
			cKind.SelectedIndexChanged += delegate { if (!syncing && !Loading) FirstStyle(); };
			cEx.SelectedIndexChanged += delegate
			{
				RoofParameters ex;
				// Index 0 is "Custom", which has no example, so it leaves the current values
				// alone.
				if (!syncing && !Loading && cEx.SelectedIndex > 0 && RoofModel.Examples.TryGetValue((string)cEx.SelectedItem, out ex)) LoadP(Merge(ex));
			};

			orbit.Attach(Preview);
			orbit.Changed += delegate() { Redraw(); };
			LoadP(basis);
		}

		/// <summary>
		/// A kind's index in KindNames equals its enum value; an empty or unknown selection falls
		/// back to Hip.
		/// </summary>
		private RoofKind CurKind()
		{
			var name = cKind.SelectedItem as string;
			var i = Array.IndexOf(RoofModel.KindNames, name);
			return i < 0 ? RoofKind.Hip : (RoofKind)i;
		}

		/// <summary>
		/// select is a RoofKind index or -1. Only kinds whose group prefixes the chosen family
		/// label are listed. If the requested kind is not in the list, IndexOf gives -1 and the
		/// first entry is selected.
		/// </summary>
		private void FillKinds(int select)
		{
			syncing = true;
			try
			{
				var group = Groups[Math.Max(0, cGroup.SelectedIndex)];
				cKind.BeginUpdate(); cKind.Items.Clear();
				for (var i = 0; i < RoofModel.KindNames.Length; i++)
				{
					var gp = RoofModel.Group((RoofKind)i);
					if (group.StartsWith(gp)) cKind.Items.Add(RoofModel.KindNames[i]);
				}
				cKind.EndUpdate();
				var want = select >= 0 ? cKind.Items.IndexOf(RoofModel.KindNames[select]) : -1;
				cKind.SelectedIndex = Math.Max(0, want);
			}
			finally { syncing = false; }
			// Runs after syncing is cleared so the style load goes through its normal path.
			if (select < 0) FirstStyle();
		}

		/// <summary>
		/// Takes the first example of the current kind in the dictionary's enumeration order; with
		/// none, it only refreshes.
		/// </summary>
		private void FirstStyle()
		{
			var k = CurKind();
			foreach (var kv in RoofModel.Examples)
				if (kv.Value.Kind == k) { LoadP(Merge(kv.Value)); return; }
			Changed();
		}

		/// <summary>
		/// The serialize round trip gives a separate copy, so later edits never touch the stored
		/// example. Wall geometry comes from basis, and roof type, attach flag and wall material
		/// come from the controls, so a style switch keeps the selection and these choices.
		/// </summary>
		private RoofParameters Merge(RoofParameters ex)
		{
			var basisIn = Read();
			var p = SettingsStore.Deserialize<RoofParameters>(SettingsStore.Serialize(ex)) ?? new RoofParameters();
			p.Outline = basis.Outline; p.Walls = basis.Walls; p.WallIds = basis.WallIds; p.BaseX = basis.BaseX; p.BaseY = basis.BaseY; p.EaveZ = basis.EaveZ;
			p.RoofType = basisIn.RoofType;
			p.AttachWalls = basisIn.AttachWalls;
			p.WallMaterial = basisIn.WallMaterial;
			return p;
		}

		private void LoadP(RoofParameters p)
		{
			// Restoring the previous value instead of false lets LoadP run inside another load.
			var wasLoading = Loading;
			Loading = true; syncing = true;
			// Set under syncing so the family handler does not refill the types and load a first
			// style over p.
			cGroup.SelectedIndex = Math.Max(0, Array.FindIndex(Groups, g => g.StartsWith(RoofModel.Group(p.Kind))));
			syncing = false;
			FillKinds((int)p.Kind);
			syncing = true;
			Set(nSlope, p.Slope);
			Set(nRise, p.Rise);
			// Break is kept as a fraction and shown as a percent: 0.6 becomes 60.
			Set(nBreak, p.Break * 100);
			Set(nModule, p.Module);
			Set(nWaves, p.Waves);
			Set(nDir, p.Direction);
			Set(nSeed, p.Seed);
			Set(nOver, p.Overhang);
			Set(nThick, p.Thickness);
			chkAttach.Checked = p.AttachWalls;
			// Unknown names give IndexOf -1, so the first item is chosen.
			var ti = cType.Items.IndexOf(p.RoofType);
			cType.SelectedIndex = Math.Max(0, ti);
			SelectMaterial(cMat, p.Material);
			SelectMaterial(cWallMat, p.WallMaterial);
			var ei = cEx.Items.IndexOf(p.Example);
			cEx.SelectedIndex = Math.Max(0, ei);
			syncing = false;
			Loading = wasLoading;
			Changed();
		}

		/// <summary>
		/// Wall geometry is never edited here; it is always copied from basis.
		/// </summary>
		private RoofParameters Read()
		{
			return new RoofParameters
			{
				Example = cEx.SelectedIndex > 0 ? (string)cEx.SelectedItem : "",
				Kind = CurKind(),
				Slope = (double)nSlope.Value,
				Rise = (double)nRise.Value,
				Break = (double)nBreak.Value / 100.0,
				Module = (double)nModule.Value,
				Waves = (double)nWaves.Value,
				Direction = (double)nDir.Value,
				Seed = (int)nSeed.Value,
				Overhang = (double)nOver.Value,
				Thickness = (double)nThick.Value,
				AttachWalls = chkAttach.Checked,
				RoofType = cType.SelectedItem as string ?? "",
				Material = MatName(cMat),
				WallMaterial = MatName(cWallMat),
				Outline = basis.Outline,
				Walls = basis.Walls,
				WallIds = basis.WallIds,
				BaseX = basis.BaseX, BaseY = basis.BaseY, EaveZ = basis.EaveZ
			};
		}

		/// <summary>
		/// Replaces only the geometry fields, keeping every style setting. Clearing cacheKey forces
		/// the preview to rebuild.
		/// </summary>
		public void SetWalls(RoofParameters captured)
		{
			basis.Outline = captured.Outline;
			basis.Walls = captured.Walls;
			basis.WallIds = captured.WallIds;
			basis.BaseX = captured.BaseX; basis.BaseY = captured.BaseY; basis.EaveZ = captured.EaveZ;
			cacheKey = null;
			UpdateStatus();
			Changed();
		}

		private void UpdateStatus()
		{
			// Outline is a flat x,y list, so fewer than six values means fewer than three corners.
			if (basis.Outline.Length < 6) { SelectMissing(Loc.T("Nothing selected yet: select the walls that carry the roof")); return; }
			var area = Math.Abs(SketchModel.SignedArea(RoofModel.Outline(basis)));
			SelectStatus("✓  " + basis.WallIds.Count.ToString() + " × " + Loc.T("Walls") + "  ·  " + area.ToString("#,0") + " m²", true);
		}

		protected override bool CanBuildLive() { return basis.Outline.Length >= 6; }

		/// <summary>
		/// Refuses to build until walls are selected.
		/// </summary>
		protected override bool OnGo()
		{
			if (CanBuildLive()) return true;
			MessageBox.Show(this, Loc.T("Select the walls first (the dark button at the top)."), "Pelvatra");
			return false;
		}

		protected override void OnAccept() { Result = Read(); }

		protected override void OnChanged()
		{
			RoofParameters ex;
			// Runs only while a shape control has focus, not the style, type or family combos, so
			// choosing a style does not reset it at once.
			if (!Loading && !syncing && cEx.SelectedIndex > 0 && ActiveControl != cEx && ActiveControl != cKind && ActiveControl != cGroup && RoofModel.Examples.TryGetValue((string)cEx.SelectedItem, out ex))
			{
				var pm = Merge(ex);
				var cur = Read();
				// Example and material are left out of the comparison, so changing only the
				// material keeps the style name.
				pm.Example = cur.Example = "";
				pm.Material = cur.Material;
				if (SettingsStore.Serialize(pm) != SettingsStore.Serialize(cur))
				{
					syncing = true; cEx.SelectedIndex = 0; syncing = false;
				}
			}
			var k = CurKind();
			// Native kinds are Revit roofs whose thickness and material come from the roof type,
			// so the type combo replaces those controls.
			var native = RoofModel.IsNative(k);
			Vis(nSlope, RoofModel.UsesSlope(k) || k == RoofKind.Crystal || k == RoofKind.Mansard || k == RoofKind.Gambrel);
			Vis(nRise, !native && k != RoofKind.HipAnyOutline && k != RoofKind.Butterfly && k != RoofKind.DoubleGable);
			Vis(nBreak, k == RoofKind.Mansard || k == RoofKind.Gambrel);
			Vis(nModule, RoofModel.UsesModule(k));
			Vis(nWaves, RoofModel.UsesWaves(k));
			Vis(nDir, !(k == RoofKind.Hip || k == RoofKind.Flat || k == RoofKind.HipAnyOutline || k == RoofKind.Dome || k == RoofKind.Pillow || k == RoofKind.Shell));
			Vis(nSeed, k == RoofKind.Crystal || k == RoofKind.Cloud || k == RoofKind.Dune || k == RoofKind.Wave);
			Vis(nThick, !native);
			Vis(cType, native);
			Vis(typeNote, native);
			Vis(cMat, !native);
			Vis(cWallMat, !native && chkAttach.Checked);
			typeNote.Text = Loc.T("Revit roof: thickness and material come from the roof type");
			// The same controls are relabelled to match what each kind does with them.
			Labels[nSlope].Text = (k == RoofKind.Mansard || k == RoofKind.Gambrel) ? "Upper slope (°)" : (k == RoofKind.Crystal ? "Facet steepness (°)" : "Slope (°)");
			Labels[nModule].Text = k == RoofKind.Sawtooth ? "Tooth width (m)" : ((k == RoofKind.Crystal || k == RoofKind.Cloud) ? "Peak spacing (m)" : (k == RoofKind.Ripple ? "Ripple spacing (m)" : "Fold width (m)"));
		}

		protected override void Draw(Graphics g, int w, int h)
		{
			var p = Read();
			// Without a wall selection the preview shows a sample rectangular footprint.
			if (p.Outline.Length < 6)
			{
				// An 18 by 12 footprint centred on the origin.
				p.Outline = new[] { -9.0, -6.0, 9.0, -6.0, 9.0, 6.0, -9.0, 6.0 };
				p.Walls = new List<RoofWallSeg>();
				foreach (var sd in new[] { new[] { -9.0, -6.0, 9.0, -6.0 }, new[] { 9.0, -6.0, 9.0, 6.0 }, new[] { 9.0, 6.0, -9.0, 6.0 }, new[] { -9.0, 6.0, -9.0, -6.0 } })
					p.Walls.Add(new RoofWallSeg { X0 = sd[0] * 0.985, Y0 = sd[1] * 0.97, X1 = sd[2] * 0.985, Y1 = sd[3] * 0.97, Thick = 0.25, Top = 0 });
			}
			var key = SettingsStore.Serialize(p);
			if (key != cacheKey)
			{
				// A failed build yields empty meshes, so the preview still draws the walls.
				try { cacheRoof = RoofModel.RoofMesh(p, 1800); cacheFill = RoofModel.WallInfill(p); }
				catch { cacheRoof = new Mesh3(); cacheFill = new Mesh3(); }
				cacheKey = key;
			}
			var s = new Scene3D();
			var wall = Color.FromArgb(214, 210, 200);
			var roofCol = MatColor(cMat, Color.FromArgb(120, 124, 130));
			var fillCol = MatColor(cWallMat, wall);
			// Native kinds use a fixed colour because their material comes from the roof type.
			if (RoofModel.IsNative(p.Kind)) roofCol = Color.FromArgb(150, 110, 90);
			var lift = 3.2;
			foreach (var wI in p.Walls)
			{
				var dx = wI.X1 - wI.X0; var dy = wI.Y1 - wI.Y0; var len = Math.Sqrt(dx * dx + dy * dy);
				if (len < 1e-6) continue;
				// Offsets each side by half the wall thickness along the segment's normal, giving
				// a box around the centreline.
				var nx = -dy / len * wI.Thick / 2; var ny = dx / len * wI.Thick / 2;
				var bx = new List<Pt2> { new Pt2(wI.X0 + nx, wI.Y0 + ny), new Pt2(wI.X1 + nx, wI.Y1 + ny), new Pt2(wI.X1 - nx, wI.Y1 - ny), new Pt2(wI.X0 - nx, wI.Y0 - ny) };
				// Each wall is drawn 3.2 tall, ending at its Top.
				s.Extrude(bx, wI.Top - lift, wI.Top, wall);
			}
			if (cacheRoof != null) s.Mesh(cacheRoof, roofCol, false);
			if (cacheFill != null) s.Mesh(cacheFill, fillCol, false);
			s.Render(g, w, h, orbit.Az, orbit.El, true, 36f);
			var fp = RoofModel.Outline(p);
			// When no walls are selected, the label notes that the figures come from the sample
			// footprint.
			Info.Text = RoofModel.KindNames[(int)p.Kind] + "  ·  " + Math.Abs(SketchModel.SignedArea(fp)).ToString("#,0") + " m²" + (basis.Outline.Length < 6 ? "  ·  " + Loc.T("sample") : "");
		}
	}
}
