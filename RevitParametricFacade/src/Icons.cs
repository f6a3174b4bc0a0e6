/*
 * Loads embedded PNG icons onto Revit button data, and resolves Revit enum values from their
 * names. Icons.Apply loads each image with Load and assigns it with Set, both through reflection.
 * A missing image, a missing PresentationCore or a missing property leaves the button without that
 * icon rather than failing. RevitEnums parses names with Enum.Parse on every property read. E is
 * case-sensitive and throws on an unknown name; Get and TryGet ignore case, and TryGet and Cat
 * turn a failed parse into a default value or the Generic Model category.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.UI;

namespace RevitParametricFacade
{
    /// <summary>
    /// Ribbon icons: adds a 32px and a 16px image to a PushButtonData by
    /// name, loading PNGs embedded in the assembly through the resource
    /// stream (no file paths at runtime).
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// Assigns the 32px icon (LargeImage) and the 16px icon (Image) to the
        /// PushButtonData from embedded PNGs.
        /// </summary>
        public static void Apply(object buttonData, string large, string small)
        {
            // Both loads share one try, so if the large icon throws, the small one is never
            // attempted. A null from Load is not an error, because Set simply skips it.
            try
            {
                Set(buttonData, "LargeImage", Load(large));
                Set(buttonData, "Image", Load(small));
            }
            catch { /* icons are optional: never break the ribbon */ }
        }

        private static void Set(object target, string prop, object value)
        {
            if (value == null) return;
            // The property is found by name on the runtime type, and a missing or read-only
            // property is skipped. A value of the wrong type still throws in SetValue, and that
            // exception reaches Apply's catch.
            var p = target.GetType().GetProperty(prop);
            if (p != null && p.CanWrite) p.SetValue(target, value, null);
        }

        /// <summary>
        /// Loads an embedded PNG as an ImageSource by reflection, so the
        /// plugin does not need a reference to PresentationCore.
        /// </summary>
        private static object Load(string resource)
        {
            // Only assemblies already loaded are searched, and nothing is loaded here. If
            // PresentationCore is not yet in the AppDomain, the button gets no icon.
            Assembly pres = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "PresentationCore") { pres = a; break; }
            if (pres == null) return null;

            // The resource name must match the manifest name exactly, including case. B builds it
            // from the icon key: "dome" gives a name ending in "dome32.png" for the large icon and
            // "dome16.png" for the small one.
            var stream = Assembly.GetExecutingAssembly()
                                 .GetManifestResourceStream(resource);
            if (stream == null) return null;
            // The image is copied into memory and rewound to position 0, because CopyTo leaves the
            // position at the end and the decoder reads from the current position.
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;

            Type frameType = pres.GetType("System.Windows.Media.Imaging.BitmapFrame");
            Type createOptions = pres.GetType("System.Windows.Media.Imaging.BitmapCreateOptions");
            Type cacheOption = pres.GetType("System.Windows.Media.Imaging.BitmapCacheOption");
            // Passing exact parameter types to GetMethod selects the Create(Stream,
            // BitmapCreateOptions, BitmapCacheOption) overload. With OnLoad the whole image is
            // decoded during Create, so the memory stream is not read again later.
            return frameType.GetMethod("Create", new Type[] { typeof(Stream), createOptions, cacheOption })
                            .Invoke(null, new object[] { ms, Enum.Parse(createOptions, "None"),
                                                         Enum.Parse(cacheOption, "OnLoad") });
        }
    }

    /// <summary>
    /// Revit enum lookups by name, centralised.
    /// </summary>
    internal static class RevitEnums
    {
        /// <summary>
        /// Each property parses its name anew on every read with the case-sensitive E. A name
        /// absent from the loaded Revit API therefore throws where the property is used, not at
        /// startup.
        /// </summary>
        public static Autodesk.Revit.DB.BuiltInCategory GenericModelCategory
            { get { return E<Autodesk.Revit.DB.BuiltInCategory>("OST_GenericModel"); } }
        public static Autodesk.Revit.DB.BuiltInParameter WallLocationLine
            { get { return E<Autodesk.Revit.DB.BuiltInParameter>("WALL_KEY_REF_PARAM"); } }
        public static Autodesk.Revit.DB.BuiltInParameter FamilyAllowCutWithVoids
            { get { return E<Autodesk.Revit.DB.BuiltInParameter>("FAMILY_ALLOW_CUT_WITH_VOIDS"); } }
        public static Autodesk.Revit.DB.BuiltInCategory LinesCategory
            { get { return E<Autodesk.Revit.DB.BuiltInCategory>("OST_Lines"); } }
        public static Autodesk.Revit.DB.BuiltInCategory MassCategory
            { get { return E<Autodesk.Revit.DB.BuiltInCategory>("OST_Mass"); } }
        public static Autodesk.Revit.DB.BuiltInCategory Doors
            { get { return E<Autodesk.Revit.DB.BuiltInCategory>("OST_Doors"); } }
        public static Autodesk.Revit.DB.BuiltInCategory Windows
            { get { return E<Autodesk.Revit.DB.BuiltInCategory>("OST_Windows"); } }
        public static Autodesk.Revit.DB.BuiltInParameter InvalidParameter
            { get { return E<Autodesk.Revit.DB.BuiltInParameter>("INVALID"); } }
        public static Autodesk.Revit.DB.BuiltInParameter WallUserHeight
            { get { return E<Autodesk.Revit.DB.BuiltInParameter>("WALL_USER_HEIGHT_PARAM"); } }
        public static Autodesk.Revit.DB.ChangePriority PriorityWalls
            { get { return E<Autodesk.Revit.DB.ChangePriority>("FloorsRoofsStructuralWalls"); } }
        public static Autodesk.Revit.DB.BuiltInParameter MaterialIdParam
            { get { return E<Autodesk.Revit.DB.BuiltInParameter>("MATERIAL_ID_PARAM"); } }
        public static Autodesk.Revit.DB.Structure.StructuralType NonStructural
            { get { return E<Autodesk.Revit.DB.Structure.StructuralType>("NonStructural"); } }
        public static Autodesk.Revit.DB.BooleanOperationsType Difference
            { get { return E<Autodesk.Revit.DB.BooleanOperationsType>("Difference"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderTarget TsbTargetSolid
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderTarget>("Solid"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderFallback TsbFallbackAbort
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderFallback>("Abort"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderTarget TsbTargetAny
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderTarget>("AnyGeometry"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderTarget TsbTargetMesh
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderTarget>("Mesh"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderFallback TsbFallbackMesh
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderFallback>("Mesh"); } }
        public static Autodesk.Revit.DB.TessellatedShapeBuilderFallback TsbFallbackSalvage
            { get { return E<Autodesk.Revit.DB.TessellatedShapeBuilderFallback>("Salvage"); } }
        public static Autodesk.Revit.DB.BooleanOperationsType Union
            { get { return E<Autodesk.Revit.DB.BooleanOperationsType>("Union"); } }
        public static Autodesk.Revit.DB.ExtensibleStorage.AccessLevel PublicAccess
            { get { return E<Autodesk.Revit.DB.ExtensibleStorage.AccessLevel>("Public"); } }
        public static Autodesk.Revit.UI.Selection.ObjectType PickElement
            { get { return E<Autodesk.Revit.UI.Selection.ObjectType>("Element"); } }
        public static Autodesk.Revit.UI.Selection.ObjectType PickFace
            { get { return E<Autodesk.Revit.UI.Selection.ObjectType>("Face"); } }
        public static Autodesk.Revit.UI.Selection.ObjectType PickPointOnElement
            { get { return E<Autodesk.Revit.UI.Selection.ObjectType>("PointOnElement"); } }
        public static Autodesk.Revit.UI.Result Succeeded
            { get { return E<Autodesk.Revit.UI.Result>("Succeeded"); } }
        public static Autodesk.Revit.UI.Result Failed
            { get { return E<Autodesk.Revit.UI.Result>("Failed"); } }
        public static Autodesk.Revit.UI.Result Cancelled
            { get { return E<Autodesk.Revit.UI.Result>("Cancelled"); } }

        /// <summary>
        /// Parses with exact case; an unknown name throws ArgumentException.
        /// </summary>
        private static T E<T>(string name) { return (T)Enum.Parse(typeof(T), name); }
        /// <summary>
        /// Ignores case, so "ost_mass" resolves as well, but an unknown name still throws.
        /// </summary>
        public static T Get<T>(string name) { return (T)Enum.Parse(typeof(T), name, true); }
        public static bool TryGet<T>(string name, out T value)
        {
            // Any parse failure gives default(T) and false. Enum.Parse also accepts numeric text,
            // so "7" returns true with the underlying value 7 even when no member has that value.
            try { value = (T)Enum.Parse(typeof(T), name, true); return true; }
            catch { value = default(T); return false; }
        }
        /// <summary>
        /// Case-sensitive parse with a fallback: "OST_Walls" resolves, while "ost_walls" or an
        /// unknown name returns the Generic Model category instead of throwing.
        /// </summary>
        public static Autodesk.Revit.DB.BuiltInCategory Cat(string name)
        {
            try { return E<Autodesk.Revit.DB.BuiltInCategory>(name); }
            catch { return GenericModelCategory; }
        }
    }
}
