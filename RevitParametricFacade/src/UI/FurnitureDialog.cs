using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    // ===================================================================
    //  FURNISH A ROOM - what the room is, how full, which pieces; the
    //  finished plan drawn live
    // ===================================================================
    public class FurnitureDialog : DialogBase
    {
        /// <summary>Stays null unless the dialog is accepted.</summary>
        public FurnitureParameters Result;
        readonly RoomShape room;
        ComboBox cKind, cDensity, cPalette;
        CheckBox chkRug, chkPlants;
        // One switch per group of the chosen kind; the kinds have at most six.
        readonly List<CheckBox> chkGroups = new List<CheckBox>();
        // The groups the dialog opened with switched off.
        readonly HashSet<string> skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int seed;
        int shownKind = -1;

        protected override bool WidePreview { get { return true; } }

        /// <summary>
        /// A null init opens with default choices and a null room with an empty RoomShape. Skip is
        /// a comma list: entries are trimmed, blanks dropped, and case is ignored when matching
        /// group names.
        /// </summary>
        public FurnitureDialog(FurnitureParameters init, RoomShape room)
            : base("Furnish a room", (room != null ? room.ToString() : "Room") + "   ·   the pieces keep their clearances from walls, doors and each other", "Place furniture", null)
        {
            FurnitureParameters p = init ?? new FurnitureParameters();
            this.room = room ?? new RoomShape();
            seed = p.Seed;
            foreach (string s in (p.Skip ?? "").Split(',')) if (s.Trim().Length > 0) skip.Add(s.Trim());

            Panel k = Section("The room");
            cKind = Combo(k, "What the room is", FurnitureModel.KindNames, true);
            cDensity = Combo(k, "How full", FurnitureModel.DensityNames, true);
            Panel g = Section("Pieces");
            // Six switches are made up front and never added to. ShowGroups relabels them for each
            // kind and hides those past the kind's group count.
            for (int i = 0; i < 6; i++) chkGroups.Add(Check(g, ""));
            chkRug = Check(g, "Rugs");
            chkPlants = Check(g, "Plants in free corners");
            Panel m = Section("Look");
            cPalette = Combo(m, "Colours", FurnitureModel.PaletteNames, true);

            // Loading stays raised while the controls are filled, so the setup does not trigger a
            // change for every control. It is then put back as it was, followed by a single
            // Changed.
            bool q = Loading; Loading = true;
            // Stored indices are clamped into each list, so an out-of-range value picks the
            // nearest entry instead of throwing.
            cKind.SelectedIndex = Math.Max(0, Math.Min(cKind.Items.Count - 1, (int)p.Kind));
            cDensity.SelectedIndex = Math.Max(0, Math.Min(cDensity.Items.Count - 1, p.Density));
            cPalette.SelectedIndex = Math.Max(0, Math.Min(cPalette.Items.Count - 1, p.Palette));
            chkRug.Checked = p.Rug; chkPlants.Checked = p.Plants;
            ShowGroups();
            Loading = q; Changed();
        }

        // The switches relabelled for the chosen kind; a switch is on unless its group is skipped.
        void ShowGroups()
        {
            int kind = Math.Max(0, cKind.SelectedIndex);
            // OnChanged calls this on every edit. Without the guard, each edit would reset the
            // switches from skip and undo what the person just ticked. Switching to another kind
            // and back restores the opening state.
            if (kind == shownKind) return;
            shownKind = kind;
            string[] names = FurnitureModel.Groups((RoomKind)kind);
            bool q = Loading; Loading = true;
            for (int i = 0; i < chkGroups.Count; i++)
            {
                bool on = i < names.Length;
                if (on) { chkGroups[i].Text = names[i]; chkGroups[i].Checked = !skip.Contains(names[i]); }
                Vis(chkGroups[i], on);
            }
            Loading = q;
        }

        FurnitureParameters Read()
        {
            // The chosen kind's groups whose switch is off.
            string[] names = FurnitureModel.Groups((RoomKind)Math.Max(0, cKind.SelectedIndex));
            List<string> off = new List<string>();
            // Only the switches the current kind shows are read, so hidden ones never enter Skip.
            for (int i = 0; i < names.Length && i < chkGroups.Count; i++) if (!chkGroups[i].Checked) off.Add(names[i]);
            return new FurnitureParameters
            {
                Kind = (RoomKind)Math.Max(0, cKind.SelectedIndex),
                Density = Math.Max(0, cDensity.SelectedIndex),
                Palette = Math.Max(0, cPalette.SelectedIndex),
                Seed = seed,
                Skip = string.Join(",", off.ToArray()),
                Rug = chkRug.Checked, Plants = chkPlants.Checked
            };
        }

        protected override void OnChanged() { ShowGroups(); }

        protected override void OnAccept() { Result = Read(); }

        protected override void Draw(Graphics g, int w, int h)
        {
            // Every repaint lays the room out again from the current choices.
            FurnitureParameters p = Read();
            string note;
            List<FurnPlace> items = FurnitureModel.Layout(room, p, out note);
            FurniturePlan.Draw(g, new RectangleF(8, 8, Math.Max(1, w - 16), Math.Max(1, h - 16)), room, items, p.Palette, false);
            int pieces = 0;
            // Rugs are placed items but are not counted as pieces.
            foreach (FurnPlace f in items) if (f.Key != "rug") pieces++;
            Info.Text = pieces + (pieces == 1 ? " piece" : " pieces") + "   ·   plan view"
                + (room.Doors.Count > 0 ? "   ·   " + room.Doors.Count + (room.Doors.Count == 1 ? " door" : " doors") : "")
                + (string.IsNullOrEmpty(note) ? "" : "   ·   " + note);
        }
    }
}
