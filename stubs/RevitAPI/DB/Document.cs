// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An in-memory model: a table of elements by id. A project document starts with one of each
    /// kind of type (walls, floors, roofs, views, text, dimensions, fills); a family document
    /// starts with its owner family. Nothing is read from or written to a model file.
    /// </summary>
    public partial class Document
    {
        internal readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        internal readonly Dictionary<long, Category> categories = new Dictionary<long, Category>();
        long nextId = 1;
        bool closed;
        string title;
        Settings settings;
        Creation.Document create;
        Creation.FamilyItemFactory familyCreate;
        FamilyManager familyManager;

        // Transactions open on this document, innermost last.
        internal readonly List<object> open = new List<object>();

        /// <summary>A new, empty project with the default types, in a new application session.</summary>
        public Document() : this(new Application()) { }

        /// <summary>A new, empty project with the default types in the given application session.</summary>
        public Document(Application application) : this(application, false, null) { }

        internal Document(Application application, bool family, string familyCategoryName)
        {
            Application = application ?? new Application();
            IsFamilyDocument = family;
            // Every built-in category exists from the start, so transactions see them all.
            Settings.Categories.MakeBuiltIn();
            title = family ? "Family" + (++Application.familyCount) : "Project" + (++Application.projectCount);
            if (family)
            {
                Family owner = new Family();
                owner.name = title;
                owner.familyCategoryId = new ElementId(familyCategoryName == "mass" ? BuiltInCategory.OST_Mass : BuiltInCategory.OST_GenericModel);
                owner.DefineParameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS, StorageType.Integer, 0);
                OwnerFamily = AddElement(owner);
                familyManager = new FamilyManager(this);
            }
            else
            {
                DefaultTypes.Seed(this);
            }
        }

        public Application Application { get; }
        public bool IsFamilyDocument { get; }
        public string Title { get { return title; } }
        public string PathName { get; private set; } = "";
        public bool IsReadOnly { get { return false; } }
        public bool IsValidObject { get { return !closed; } }
        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable { get { return open.Exists(t => t is Transaction || t is SubTransaction); } }
        /// <summary>The view the host shows; set by the host (UIDocument).</summary>
        public View ActiveView { get; set; }
        public Family OwnerFamily { get; private set; }
        public FamilyManager FamilyManager { get { return familyManager; } }
        public Settings Settings { get { return settings ?? (settings = new Settings(this)); } }
        public Creation.Document Create { get { return IsFamilyDocument ? null : (create ?? (create = new Creation.Document(this))); } }
        public Creation.FamilyItemFactory FamilyCreate { get { return IsFamilyDocument ? (familyCreate ?? (familyCreate = new Creation.FamilyItemFactory(this))) : null; } }
        public ProjectInfo ProjectInformation { get { return First<ProjectInfo>(); } }
        public SiteLocation SiteLocation { get { return First<SiteLocation>(); } }
        public ProjectLocation ActiveProjectLocation { get { return First<ProjectLocation>(); } }

        internal T First<T>(Func<T, bool> test = null) where T : Element
        {
            foreach (Element e in elements.Values) if (e is T && (test == null || test((T)e))) return (T)e;
            return null;
        }

        internal long NextId() { return nextId++; }

        /// <summary>Gives the element its id and puts it in this document's table.</summary>
        internal T AddElement<T>(T e) where T : Element
        {
            long id = NextId();
            e.document = this;
            e.id = new ElementId(id);
            e.uniqueId = Guid.NewGuid().ToString() + "-" + id.ToString("x8");
            elements[id] = e;
            return e;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            Element e;
            return elements.TryGetValue(id.Value, out e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId)) return null;
            foreach (Element e in elements.Values) if (e.uniqueId == uniqueId) return e;
            return null;
        }

        public Element GetElement(Reference reference)
        {
            return reference == null ? null : GetElement(reference.ElementId);
        }

        /// <summary>Deletes the element and what depends on it (its instances, hosted and view-owned elements).</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (GetElement(elementId) == null) throw new ArgumentException("The element does not exist in this document.", "elementId");
            return Delete(new List<ElementId> { elementId });
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            List<ElementId> gone = new List<ElementId>();
            HashSet<long> doomed = new HashSet<long>();
            Queue<long> todo = new Queue<long>();
            foreach (ElementId id in elementIds)
                if (id != null && elements.ContainsKey(id.Value) && doomed.Add(id.Value)) todo.Enqueue(id.Value);
            while (todo.Count > 0)
            {
                long v = todo.Dequeue();
                foreach (Element e in elements.Values)
                    if (!doomed.Contains(e.id.Value) && e.DependsOn(v) && doomed.Add(e.id.Value)) todo.Enqueue(e.id.Value);
            }
            foreach (long v in doomed) { gone.Add(elements[v].Id); elements.Remove(v); }
            return gone;
        }

        /// <summary>Geometry is computed when it is asked for, so there is nothing to bring up to date.</summary>
        public void Regenerate() { }

        public bool Close(bool saveModified)
        {
            closed = true;
            return true;
        }

        /// <summary>Names the document after the file and leaves an empty file there; the model stays in memory.</summary>
        public void SaveAs(string filepath)
        {
            if (File.Exists(filepath)) throw new InvalidOperationException("The file already exists: " + filepath);
            File.WriteAllBytes(filepath, new byte[0]);
            PathName = filepath;
            title = Path.GetFileNameWithoutExtension(filepath);
            if (OwnerFamily != null) OwnerFamily.name = title;
            lock (Saved) Saved[Path.GetFullPath(filepath)] = this;
        }

        // Family documents saved in this session, by full path, so loading the file finds the model.
        internal static readonly Dictionary<string, Document> Saved = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads this family document into another document: a family with one symbol per family type.</summary>
        public Family LoadFamily(Document targetDocument)
        {
            if (!IsFamilyDocument) throw new InvalidOperationException("Only a family document can be loaded into another document.");
            return Family.Load(this, targetDocument, title);
        }

        /// <summary>Loads this family document; a family of the same name already there is replaced only when the options say so.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            Family there = targetDocument.First<Family>(f => f.name == title);
            bool overwrite;
            if (there != null && familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(true, out overwrite)) return there;
            return LoadFamily(targetDocument);
        }

        /// <summary>A family document to edit a loaded family in: a copy of the document it was loaded from.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || !ReferenceEquals(loadedFamily.document, this)) throw new ArgumentException("The family is not loaded in this document.", "loadedFamily");
            Document fd = new Document(Application, true, KindOf(loadedFamily.familyCategoryId));
            fd.title = loadedFamily.Name;
            if (loadedFamily.source != null)
            {
                fd.elements.Clear();
                foreach (Element e in loadedFamily.source.elements.Values)
                {
                    Element c = e.CopyInto(fd);
                    // the copy keeps its id, so the elements' references to one another hold
                    fd.elements.Remove(c.id.Value);
                    c.id = e.id; c.uniqueId = e.uniqueId;
                    fd.elements[c.id.Value] = c;
                }
                fd.nextId = loadedFamily.source.nextId;
                fd.OwnerFamily = fd.First<Family>();
                fd.familyManager.CopyFrom(loadedFamily.source.familyManager);
            }
            fd.OwnerFamily.name = loadedFamily.Name;
            fd.OwnerFamily.familyCategoryId = loadedFamily.familyCategoryId;
            return fd;
        }

        static string KindOf(ElementId category) { return category != null && category.Value == (long)BuiltInCategory.OST_Mass ? "mass" : "generic"; }

        /// <summary>Loads a family file: one saved in this session brings its model, any other file an empty family named after it.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return false;
            Document saved;
            lock (Saved) Saved.TryGetValue(Path.GetFullPath(filename), out saved);
            string name = Path.GetFileNameWithoutExtension(filename);
            foreach (Element e in elements.Values)
                if (e is Family && e.name == name) return false;
            family = Family.Load(saved, this, name);
            return true;
        }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            foreach (Element e in elements.Values)
            {
                if (defaultTypeId == ElementTypeGroup.WallType && e is WallType && ((WallType)e).Kind == WallKind.Basic) return e.Id;
                if (defaultTypeId == ElementTypeGroup.FloorType && e is FloorType) return e.Id;
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>After a commit: new version stamps for what changed, then the updaters and DocumentChanged listeners.</summary>
        internal void Committed(ModelSnapshot before)
        {
            List<Element> added = new List<Element>(), modified = new List<Element>(), deleted = new List<Element>();
            before.Changes(added, modified, deleted);
            if (added.Count + modified.Count + deleted.Count == 0) return;
            foreach (Element e in modified) e.versionGuid = Guid.NewGuid();
            UpdaterRegistry.Run(this, added, modified, deleted);
            Application.RaiseDocumentChanged(new Events.DocumentChangedEventArgs(this, Ids(added), Ids(modified), Ids(deleted)));
        }

        static List<ElementId> Ids(List<Element> list) { return list.ConvertAll(e => e.Id); }

        /// <summary>
        /// Imports a CAD file (read as the import instance says) at the origin, into the view alone
        /// where the options ask for it.
        /// </summary>
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            ImportInstance inst = ImportInstance.Read(file, options ?? new DWGImportOptions());
            if (options != null && options.ThisViewOnly && pDBView != null) inst.ownerViewId = pDBView.Id;
            elementId = AddElement(inst).Id;
            return true;
        }

        /// <summary>
        /// Nothing is drawn here: each view is written as a plain white PNG of the asked size,
        /// named as Revit names it (the path, a dash and the view's name).
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            foreach (ElementId id in options.views)
            {
                Element v = GetElement(id);
                int w = Math.Max(1, options.PixelSize), h = w;
                using (var bmp = new System.Drawing.Bitmap(w, h))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
                    bmp.Save(options.FilePath + " - " + (v != null ? v.Name : id.ToString()) + ".png", System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }
}
