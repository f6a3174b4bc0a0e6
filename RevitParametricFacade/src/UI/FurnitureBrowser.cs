/*
 * Shows a picker dialog that lists Revit family files (.rfa) from user-chosen folders in a
 * thumbnail grid and returns either the chosen file path or the furnish-room sentinel in Result.
 * The folder list is loaded from and saved to a per-user text file, and each change to it runs
 * Rescan. Rescan rebuilds the file list and the category list, and then calls Fill. Fill filters
 * by category and search text, shows up to 600 items, and starts a background thread that reads
 * missing thumbnails and hands each one back to the UI thread. A generation counter, bumped on
 * every Fill and on close, tells stale loaders to stop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI {
  public class FurnitureBrowser : DialogBase {
    /// <summary>What the user picked: a .rfa file path to place, or the sentinel "#furnish-room".
    /// Null when nothing was picked.</summary>
    public string Result;
    public const string FurnishRoom = "#furnish-room";
    /// <summary>
    /// Root folders in the order they were added, searched recursively; also the prefixes
    /// CategoryOf strips from each path.
    /// </summary>
    readonly List<string> folders = new List<string>();
    /// <summary>
    /// Every .rfa path found by the last Rescan; Fill filters this list without touching the disk.
    /// </summary>
    readonly List<string> files = new List<string>();
    readonly ListBox cats;
    readonly TextBox search;
    readonly ListView view;
    readonly ImageList thumbs;
    readonly Label folderInfo;
    // thumbnails already read, cached per file so they are not read again
    readonly Dictionary<string, Image> cache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Asks the base dialog for a wide preview pane, the space the thumbnail grid takes over below.
    /// </summary>
    protected override bool WidePreview => true;
    // where Pelvatra remembers the folders the user added (one path per line)
    static string Ini => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvatra", "library.ini");

    public FurnitureBrowser() : base("Library", "Furniture and families from your own folders · double-click to place", "Place") {
      var room = Section("Furnish a room automatically");
      var rl = new Label { Text = "Pick a room of your project and say what it is (bedroom, living, office, classroom...). Pelvatra places the furniture with the right clearances.",
        AutoSize = false, Width = 292, Height = 46, ForeColor = Muted, Font = new Font("Segoe UI", 8f) };
      room.Controls.Add(rl); T(room).SetColumnSpan(rl, 2);
      var rb = new Button { Text = "✦  Furnish a room...", Width = 292, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Ink, ForeColor = Color.FromArgb(244, 239, 230), Margin = new Padding(0, 4, 0, 6), Font = new Font("Segoe UI Semibold", 9.5f) };
      rb.FlatAppearance.BorderSize = 0;
      // Closes at once with the sentinel, so OnAccept and the grid selection play no part in this
      // path.
      rb.Click += (a, b) => { Result = FurnishRoom; DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
      room.Controls.Add(rb); T(room).SetColumnSpan(rb, 2);
      var f = Section("Folders");
      folderInfo = new Label { AutoSize = false, Width = 292, Height = 34, ForeColor = Muted, Font = new Font("Segoe UI", 8f) };
      f.Controls.Add(folderInfo); T(f).SetColumnSpan(folderInfo, 2);
      var fb = new System.Windows.Forms.FlowLayoutPanel { Width = 300, Height = 34, BackColor = Side, Margin = new Padding(0, 0, 0, 4) };
      foreach (string n in new[] { "Add folder...", "Revit library", "Clear" }) {
        var b = new Button { Text = n, Width = n == "Clear" ? 60 : 110, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 0, 4, 0) };
        b.FlatAppearance.BorderColor = LineC;
        // FolderAction dispatches on the button caption, so these captions must match its string
        // tests exactly.
        b.Click += (a, e) => FolderAction(((Button)a).Text);
        fb.Controls.Add(b);
      }
      f.Controls.Add(fb); T(f).SetColumnSpan(fb, 2);
      var q = Section("Search");
      search = new TextBox { Width = 292, Font = new Font("Segoe UI", 10), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 3) };
      search.TextChanged += (a, b) => Fill();
      q.Controls.Add(search); T(q).SetColumnSpan(search, 2);
      var cs = Section("Categories");
      cats = new ListBox { Width = 292, Height = 300, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 3, 0, 3) };
      cats.SelectedIndexChanged += (a, b) => Fill();
      cs.Controls.Add(cats); T(cs).SetColumnSpan(cats, 2);
      // the grid replaces the preview
      thumbs = new ImageList { ImageSize = new Size(96, 96), ColorDepth = ColorDepth.Depth32Bit };
      view = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.LargeIcon, LargeImageList = thumbs,
        BackColor = Color.FromArgb(250, 248, 243), BorderStyle = BorderStyle.None, MultiSelect = false, Font = new Font("Segoe UI", 8.5f) };
      view.DoubleClick += (a, b) => { if (view.SelectedItems.Count > 0) { Result = (string)view.SelectedItems[0].Tag; DialogResult = System.Windows.Forms.DialogResult.OK; Close(); } };
      view.SelectedIndexChanged += (a, b) => { if (view.SelectedItems.Count > 0) Info.Text = (string)view.SelectedItems[0].Tag; };
      // The grid is put into the preview's parent and brought to the front; Draw below is left
      // empty because the hidden preview is never shown.
      var host = Preview.Parent;
      Preview.Visible = false;
      host.Controls.Add(view); view.BringToFront();
      // Folders must be loaded before Rescan, which reads them to build files and categories.
      LoadFolders();
      Rescan();
    }

    /// <summary>
    /// Keeps the furnish-room sentinel if it is already set; otherwise takes the path stored in the
    /// selected item's Tag.
    /// </summary>
    protected override void OnAccept() { if (Result != FurnishRoom && view.SelectedItems.Count > 0) Result = (string)view.SelectedItems[0].Tag; }
    protected override void Draw(Graphics g, int w, int h) { }

    // ---------------------------------------------------------------- folders

    void LoadFolders() {
      folders.Clear();
      try {
        // Only trimmed, non-blank lines naming folders that still exist are kept; a read error
        // leaves whatever was collected so far.
        if (File.Exists(Ini)) foreach (string l in File.ReadAllLines(Ini)) if (l.Trim().Length > 0 && Directory.Exists(l.Trim())) folders.Add(l.Trim());
      } catch { }
      // With nothing saved, the dialog falls back to the Revit content libraries, so the first
      // opening is not empty.
      if (folders.Count == 0) foreach (string x in RevitLibraries()) folders.Add(x);
    }
    /// <summary>
    /// Rewrites the whole list, one folder per line, creating the folder first; failures are
    /// swallowed and the list only lives in memory for this session.
    /// </summary>
    void SaveFolders() { try { Directory.CreateDirectory(Path.GetDirectoryName(Ini)); File.WriteAllLines(Ini, folders.ToArray()); } catch { } }
    static List<string> RevitLibraries() {
      var r = new List<string>();
      try {
        string up = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Autodesk");
        if (!Directory.Exists(up)) return r;
        // Each installed Revit version folder whose name starts with "RVT " contributes its
        // Libraries sub-folder if one exists.
        foreach (string ver in Directory.GetDirectories(up, "RVT *")) {
          string lib = Path.Combine(ver, "Libraries");
          if (Directory.Exists(lib)) r.Add(lib);
        }
      }
      catch { }
      return r;
    }
    void FolderAction(string what) {
      // Clear empties the list, and the empty list is also saved, so the Revit-library fallback
      // returns next time LoadFolders runs.
      if (what == "Clear") folders.Clear();
      else if (what == "Revit library") { foreach (string x in RevitLibraries()) if (!folders.Contains(x)) folders.Add(x); }
      else {
        using var d = new FolderBrowserDialog { Description = "Choose a folder with Revit families (.rfa) - sub-folders become categories" };
        // Cancelling the folder picker returns before saving, so nothing is rescanned.
        if (d.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        if (!folders.Contains(d.SelectedPath)) folders.Add(d.SelectedPath);
      }
      SaveFolders(); Rescan();
    }
    void Rescan() {
      files.Clear();
      foreach (string root in folders) {
        try {
          foreach (string f in Directory.EnumerateFiles(root, "*.rfa", SearchOption.AllDirectories)) {
            // skip backup copies (.0002.rfa)
            string nm = Path.GetFileNameWithoutExtension(f);
            // Matches names ending in a dot, three more characters and a digit: "Chair.0002" has
            // length 10, with '.' at index 5 and digits at 6 and 9, so it is skipped.
            if (nm.Length > 5 && nm[nm.Length - 5] == '.' && char.IsDigit(nm[nm.Length - 1]) && char.IsDigit(nm[nm.Length - 4])) continue;
            files.Add(f);
            // Stops reading the current root once the list passes 20000 entries; later roots still
            // add their files.
            if (files.Count > 20000) break;
          }
        } catch { }
      }
      // The summary shows the folder count and the number of families kept after backup copies are
      // skipped.
      folderInfo.Text = folders.Count == 0 ? "No folder yet - add the folder with your furniture." : folders.Count + " folder(s) · " + files.Count + " families";
      // categories = first sub-folder inside each root
      var groups = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      // Counts files per category; the sorted dictionary makes the list alphabetical and merges
      // names that differ only in case.
      foreach (string f in files) { string c = CategoryOf(f); int n; groups.TryGetValue(c, out n); groups[c] = n + 1; }
      cats.BeginUpdate(); cats.Items.Clear();
      cats.Items.Add("All (" + files.Count + ")");
      foreach (KeyValuePair<string, int> g in groups) cats.Items.Add(g.Key + " (" + g.Value + ")");
      cats.EndUpdate();
      // open on furniture if there is such a category - it is what people come for
      int pick = -1;
      for (int i = 0; i < cats.Items.Count; i++) if (cats.Items[i].ToString().StartsWith("Furniture", StringComparison.OrdinalIgnoreCase)) { pick = i; break; }
      // Index 0 is always the "All" entry, so without a Furniture category the list opens on All.
      cats.SelectedIndex = cats.Items.Count > 0 ? Math.Max(0, pick) : -1;
      Fill();
    }
    string CategoryOf(string p) {
      foreach (string root in folders) {
        if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
        // The root prefix is cut off and the rest is split on either slash: for root C:\Lib,
        // "C:\Lib\English\Furniture\Sofa.rfa" gives English, Furniture, Sofa.rfa.
        string[] bits = p.Substring(root.Length).TrimStart('\\', '/').Split('\\', '/');
        // first folder in, skipping short names and language folders (English)
        int i = 0;
        while (i < bits.Length - 1 && (bits[i].Length <= 3 || bits[i].StartsWith("English", StringComparison.OrdinalIgnoreCase))) i++;
        // In that example English is skipped and "Furniture" is returned; a file lying directly in
        // a root, or below only skipped folders, falls into "(other)".
        return bits.Length > 1 && i < bits.Length - 1 ? bits[i] : "(other)";
      }
      return "(other)";
    }

    // --------------------------------------------------------------- thumbs

    volatile int generation;
    System.Threading.Thread loader;
    void Fill() {
      // Returns while view is still unassigned, because the search and category handlers are wired
      // before the grid is built.
      if (view == null) return;
      string cat = cats.SelectedIndex <= 0 ? null : (string)cats.SelectedItem;
      // Strips the count suffix: "Furniture (12)" becomes "Furniture", cut at the last " (" so
      // names holding brackets survive.
      if (cat != null) cat = cat.Substring(0, cat.LastIndexOf(" ("));
      string word = (search.Text ?? "").Trim();
      var shown = new List<string>();
      foreach (string f in files) {
        if (cat != null && !string.Equals(CategoryOf(f), cat, StringComparison.OrdinalIgnoreCase)) continue;
        // The search text matches either the bare file name or anywhere in the full path, so
        // folder names also find files.
        if (word.Length > 0 && Path.GetFileNameWithoutExtension(f).IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0
            && f.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) continue;
        shown.Add(f);
        if (shown.Count >= 600) break;
      }
      view.BeginUpdate(); view.Items.Clear();
      // The image list is rebuilt each time; the "_" placeholder key must be added before any item
      // refers to it.
      thumbs.Images.Clear();
      thumbs.Images.Add("_", Placeholder());
      foreach (string f in shown) {
        // Cached thumbnails are shown at once under their path as the key; the rest start on the
        // placeholder until the loader replaces them.
        var it = new ListViewItem(Path.GetFileNameWithoutExtension(f)) { Tag = f, ImageKey = cache.ContainsKey(f) ? f : "_" };
        if (cache.ContainsKey(f) && !thumbs.Images.ContainsKey(f)) thumbs.Images.Add(f, cache[f]);
        view.Items.Add(it);
      }
      view.EndUpdate();
      Info.Text = shown.Count + " shown" + (shown.Count >= 600 ? " (first 600 - search to narrow)" : "");
      // read the thumbnails in the background, one after the other
      generation++;
      // The loader captures this value; any later Fill or closing the form changes generation and
      // retires it.
      int gen = generation;
      // Only uncached paths are queued, so thumbnails are read once per file for the life of the
      // dialog.
      var todo = shown.FindAll(p => !cache.ContainsKey(p));
      loader = SafeThreads.Make(() => {
        foreach (string p in todo) {
          if (gen != generation) break;
          if (IsDisposed) return;
          // A file without a readable thumbnail gets a placeholder, which is cached too, so the
          // file is not read again.
          Image img = RfaThumbnail.Read(p) ?? Placeholder();
          try {
            // Cache, image list and items are UI objects, so each update is posted to the UI
            // thread; if posting throws, the loader ends.
            BeginInvoke(new Action(() => {
              // Checked again on the UI thread because a newer Fill or a close may have happened
              // while the call was queued.
              if (gen != generation || IsDisposed) return;
              cache[p] = img;
              if (!thumbs.Images.ContainsKey(p)) thumbs.Images.Add(p, img);
              foreach (ListViewItem it in view.Items) if (Equals(it.Tag, p)) { it.ImageKey = p; break; }
            }));
          } catch { return; }
        }
      });
      loader.Start();
    }
    static Image Placeholder() {
      // a simple sofa-ish silhouette for files without a thumbnail
      var bmp = new Bitmap(96, 96);
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(Color.FromArgb(243, 241, 235));
        using (var p = new Pen(Color.FromArgb(200, 190, 170), 2)) {
          g.DrawRectangle(p, 28, 34, 40, 28);
          g.DrawLine(p, 32, 62, 32, 74); g.DrawLine(p, 64, 62, 64, 74);
        }
      }
      return bmp;
    }
    /// <summary>
    /// Bumping the generation makes a running loader stop at its next file.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { generation++; base.OnFormClosed(e); }
  }
}
