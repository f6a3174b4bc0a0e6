/*
 * Sets up the add-in when Revit starts: it installs a crash logger, logs the Revit version,
 * creates the ribbon tab and its panels, then starts background services. Each button is built by
 * B, which localises the label and tooltip, applies the icons and records the icon key under the
 * button name in iconOf. Reg then reads that name back from the ribbon item Revit returns and
 * passes the item and its icon key to Core.RibbonLook. The static Short table supplies the brief
 * tooltips that B prefers. If another loaded copy already owns the Facade panel, startup returns
 * before any panel is added.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitParametricFacade
{
    /// <summary>
    /// External application: registers the ribbon buttons for the commands.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Cached location of this assembly. The first B call sets it, and every button's
        /// PushButtonData reuses it, so each command class is loaded from the same file.
        /// </summary>
        private static string asmPath;

        /// <summary>
        /// Runs once when Revit loads the add-in. Optional steps sit in empty catch blocks so their
        /// failures cannot stop the ribbon being built. UI.Loc.Init, the panel and button creation
        /// and the three Register calls near the end are not wrapped, so an exception from any of
        /// them ends OnStartup.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Record anything that crashes inside Pelvatra into the log.
            try
            {
                // The handler is process-wide and sees unhandled exceptions from every add-in. It
                // logs only those whose text contains the namespace name, such as a stack trace
                // passing through RevitParametricFacade.Commands. The inner catch keeps a logging
                // failure from throwing inside the handler itself.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    try
                    {
                        // A null ExceptionObject becomes an empty string, which cannot contain the
                        // namespace, so nothing is logged for it.
                        string where = e.ExceptionObject != null ? e.ExceptionObject.ToString() : "";
                        if (where.Contains("RevitParametricFacade"))
                            Core.Log.Write("FATAL: " + where);
                    }
                    catch { }
                };
            }
            catch { }

            // Record the exact Revit version in use; read it defensively and
            // never let this fail.
            try
            {
                string rv = "?";
                try
                {
                    // ControlledApplication and its version properties are read by reflection.
                    // SubVersionNumber is used when this Revit exposes it, otherwise
                    // VersionNumber. If a property is missing, GetProperty returns null and the
                    // next call throws; the inner catch then leaves rv as "?".
                    var ca = application.GetType().GetProperty("ControlledApplication").GetValue(application, null);
                    object num = (ca.GetType().GetProperty("SubVersionNumber") != null)
                        ? ca.GetType().GetProperty("SubVersionNumber").GetValue(ca, null) : null;
                    if (num == null) num = ca.GetType().GetProperty("VersionNumber").GetValue(ca, null);
                    rv = Convert.ToString(num);
                }
                catch { }
                // The log line records the fixed build number, the Revit version and the folder
                // this copy was loaded from. That folder is what distinguishes two installed
                // copies when the duplicate check below fires.
                Core.Log.Write("Pelvatra build " + 275.ToString() + " started in Revit " + rv + " from " + Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            // Initialises localisation before the first L or Label_ call below, since both route
            // text through UI.Loc.
            UI.Loc.Init(application);
            // Create the "Pelvatra" tab (it may already exist).
            try { application.CreateRibbonTab("Pelvatra"); } catch { }
            // Two copies of Pelvatra (an old folder beside the new one) would each
            // load and add their buttons: if one is already loaded, stop here.
            try
            {
                // Looks for a panel whose title equals the localised "Facade", the title this
                // method gives its Facade panel. A second copy finds it and returns Succeeded
                // before creating panels, so the ribbon keeps one set of buttons. If reading the
                // panels throws, the error is ignored and startup continues as if no copy were
                // loaded.
                var taken = application.GetRibbonPanels("Pelvatra");
                if (taken != null && taken.Exists(p => p != null && p.Name == L("Facade")))
                {
                    Core.Log.Write("Pelvatra is already loaded from another folder: this copy adds no buttons.");
                    return Result.Succeeded;
                }
            }
            catch { }
            string asm = Assembly.GetExecutingAssembly().Location;
            // Panel titles pass through L, so a non-English Revit shows translated titles. The
            // duplicate check above compares against the same translated title.
            RibbonPanel panel = application.CreateRibbonPanel("Pelvatra", L("Modify"));
            // B must run before Reg: it records the icon under the button name in iconOf, which
            // Reg reads to hand the item to RibbonLook. Button names such as Pelvatra_Edit are also
            // the keys of Short, so renaming one here without its Short entry loses the short
            // tooltip.
            Reg(panel.AddItem(B("Pelvatra_Edit", "Edit", "EditFacadeCommand", "edit",
                "Edit: change the design of anything Pelvatra made - facades, floor patterns, kinetic fins, facade text, cornices, masses, domes, canopies, landscape, morphology, space frames, sketches, roofs, zoning, dimensions, elements on the terrain and smart arrays. Select the element first (or click it after): its window opens again with its settings, live in Revit.")));
            RibbonPanel panelS = application.CreateRibbonPanel("Pelvatra", L("Site"));
            PushButtonData siteBtn = B("Pelvatra_Site", "Site\nfrom Map", "SiteCommand", "site",
                "Find any place on a real map (streets, satellite or topographic), draw the land with a rectangle or by points, and bring it into Revit: the terrain with its real ground levels (Toposolid), the streets, paths and water as sub-divisions of the terrain, the buildings around as one Generic Model family with their heights, the trees, and the project's location. Free open data, no account.");
            Reg(panelS.AddItem(siteBtn));
            PushButtonData topoBtn = B("Pelvatra_Topo", "On Topography", "TopoCommand", "topo",
                "Place a building (or masses, walls, floors, families) on a sloped or flat Toposolid / Toposurface: it moves as one piece exactly as designed, sits on a graded pad, with basements excavated under it (basement walls and slabs made too), and the ground is cut and filled around it with engineering slopes, retaining walls or terraces. Cut / fill volumes live; moving it later re-grades the terrain.");
            // AddStackedItems places the given button data in one column and returns a list of
            // items. The IList overload of Reg then registers each of those items by name.
            Reg(panelS.AddStackedItems(topoBtn,
                B("Pelvatra_Landscape", "Landscape", "LandscapeCommand", "landscape",
                "Free landscape on a floor: draw shapes (lines, splines, arcs, freehand, rectangles, circles) and only what you draw rises - the rest of the floor stays flat as it is. Each shape gets its height profile (mound, hill, plateau, ridge, ramp, terraces, bowl, waves), its material and a parametric pattern; select a shape to move, turn, size or reshape it freely. A Generic Model by default (or a Revit mass).")));
            RibbonPanel panelM = application.CreateRibbonPanel("Pelvatra", L("Concept"));
            Reg(panelM.AddItem(B("Pelvatra_Masses", "Mass", "MassFormCommand", "form",
                "Masses in two families. Towers: 450+ engineered towers and 32 supertall form studies (spirals, twists, diagrids, sails...) with podium, crown and facade skin. Organic masses: 11 free-form masses (Mass 1 to Mass 11), each with its own options. Smooth continuous faces, walls by face and floors on every storey in one click; a Generic Model by default or a Revit mass.")));
            // Two buttons stacked in one column; each is registered separately through the list
            // returned by AddStackedItems.
            Reg(panelM.AddStackedItems(
                B("Pelvatra_Morphology", "Concept Morphology", "MorphologyCommand", "morphology",
                "Concept morphology: start from a volume and shape it step by step (split, shift, stack, twist, taper, terrace, carve, lift, pixelate, bridge, interlock...). Shows every step side by side with numbers, or only the final mass."),
                B("Pelvatra_Zoning", "Zoning & Bubbles", "ZoningCommand", "zoning",
                "Zoning and bubble studies on a plan: zones, bubbles, arrows, lines and icons in any colour (the 48 basic colours, recent ones or any RGB) and colour-harmony themes, many styles (hatches, clouds, double rings, bold or tapered arrows, axes), labels with areas, inside the land boundary or not. Or make a bubble diagram from a room list. Drawn as filled regions, detail lines and text you can edit.")));
            RibbonPanel panelF = application.CreateRibbonPanel("Pelvatra", L("Facade"));
            Reg(panelF.AddItem(B("Pelvatra_Generate", "Facade", "GenerateFacadeCommand", "icon",
                "Parametric facade: choose the type, then a style made for it. Select walls or any flat face inside the window. Kinetic 3D panels, Islamic lattices, drapes, Voronoi, diagrid, fins and louvers, solid / void / glass. Live in Revit while you edit.")));
            // Three buttons stacked in one column. This is the stacked form that takes three data
            // objects.
            Reg(panelF.AddStackedItems(
                B("Pelvatra_Kinetic", "Kinetic Facade", "KineticCommand", "kinetic",
                "Kinetic fin facade: 12 fin profiles and 20 shape presets; Height, Rotation, Twist, Depth and Offset motion curves you draw yourself. Select walls first or click a face."),
                B("Pelvatra_Floor", "Floor Pattern", "FloorPatternCommand", "floor",
                "Floor, roof and ceiling patterns: tiles, pavers, crazy paving, inlays and gratings. Solid, void or both, with materials. Select the floors inside the window; live in Revit while you edit."),
                B("Pelvatra_Text", "Facade Text", "TextCommand", "text",
                "3D lettering in any language, or your brand logo from an image (PNG / JPG traced into 3D), on straight or curved walls: raised, engraved or cut through. Move it freely; Space / rotate flips it to the other side; mirror and rotation options.")
                ));
            // A single large button added after the stack, so it sits beside the stacked column in
            // the Facade panel.
            Reg(panelF.AddItem(
                B("Pelvatra_Cornices", "Cornices", "CorniceCommand", "cornice",
                "20 moulding profiles: classical crown, dentil, modillion, muqarnas, Egyptian gorge, Gothic drip, Art Deco, modern bands, string courses and plinths - top, any height or base, one or both sides. Follows the wall.")));
            RibbonPanel panelSh = application.CreateRibbonPanel("Pelvatra", L("Shells"));
            Reg(panelSh.AddItem(B("Pelvatra_Dome", "Dome", "DomeCommand", "dome",
                "Domes: 40 structural, parametric domes in 7 collections - Islamic, structural grids (Schwedler, Kiewitt, lamella, geodesic), glass gridshells, parametric patterns, polygonal, twisted and pavilions - with real mullion grids. Use Wall / Curtain System by Face on it.")));
            Reg(panelSh.AddStackedItems(
                B("Pelvatra_SpaceFrame", "Space Frame", "SpaceFrameCommand", "spaceframe",
                "Space frame / grid shell on any surface: select a mass, dome, roof, wall or any face (or click surfaces in the window), choose the grid (quad, diamond, triangular, hexagonal, lamella, kagome, cross-braced...), a single layer or a true double-layer space frame with web diagonals, and pipe, box or rectangular members; nodes and bars are real Revit geometry and stay editable (Edit)."),
                B("Pelvatra_Canopies", "Canopies", "OrganicCommand", "organic",
                "10 canopy families with 16 presets: tree canopies with Voronoi openings, funnel umbrellas, wave canopies, cellular shells, tensile sails, timber rib vaults, origami folded plates, cantilever wings, ETFE cushions and halo rings.")));
            RibbonPanel panelL = application.CreateRibbonPanel("Pelvatra", L("Layout"));
            Reg(panelL.AddItem(B("Pelvatra_Library", "Furniture\nLibrary", "FurnitureCommand", "library",
                "Furnish a room automatically: pick a room of your project, choose what it is (bedroom, living, office, meeting, classroom, restaurant...) and Pelvatra lays out the furniture with the right clearances. Or browse the families on this computer by category and place one.")));
            Reg(panelL.AddItem(B("Pelvatra_Array", "Smart\nArray", "ArrayCommand", "array",
                "Advanced array of any element: linear, grid, 3D grid, radial, spiral or wave, with rotation per copy, random rotation / offset and size variation.")));
            RibbonPanel panelA = application.CreateRibbonPanel("Pelvatra", L("AI"));
            Reg(panelA.AddItem(B("Pelvatra_AIChat", "Pelvatra\nAI", "AiChatCommand", "aichat",
                "Chat with Pelvatra AI inside your model: it draws walls, floors, roofs, doors, windows and rooms, makes plans, elevations, sections, 3D views and sheets, edits elements and runs the Pelvatra design tools. Attach a sketch to start from it.")));
            // Three stacked buttons. Each B call still records its own icon key before Reg runs on
            // the returned list.
            Reg(panelA.AddStackedItems(
                B("Pelvatra_Render", "AI Render", "RenderCommand", "render",
                "Professional AI render of the current view. Pick the engine (Pelvatra Fast, Google Nano Banana 2 / Pro, Flux 2 Pro, ChatGPT Image), 48 themes, time, weather, season, camera, image shape, a style reference image, up to 4K, before / after comparison, and Send to Midjourney."),
                B("Pelvatra_Image3D", "Image to 3D", "ImageTo3DCommand", "image3d",
                "Attach a photo of a piece of furniture or an object: Pelvatra sculpts it as a smooth 3D Generic Model like the photo, with a Revit material for each colour (or one material you choose), then publish it to AR: a QR code opens it at real size in your room on a phone."),
                B("Pelvatra_Plan3D", "Plan to 3D", "PlanTo3DCommand", "plan3d",
                "Attach a furnished floor plan (image or PDF): Pelvatra AI reads the walls, doors, windows, rooms and furniture and builds it in Revit in one click - your wall height, wall types, door and window families, furniture as Generic Models.")
                ));
            RibbonPanel panelDoc = application.CreateRibbonPanel("Pelvatra", L("Documents"));
            Reg(panelDoc.AddItem(B("Pelvatra_BOQ", "B.O.Q", "BoqCommand", "boq",
                "Bill of Quantities for the whole project: every element by trade, family and type, by level, materials and rooms. Add rates, choose the currency and the table style (font, colours, lines) and export to Excel.")));
            Reg(panelDoc.AddStackedItems(
                B("Pelvatra_Dims", "Auto Dimensions", "DimCommand", "dims",
                "One click dimensions in floor plans, sections and elevations. Plans: openings, walls, grids and overall strings on the sides you choose, plus the width and length of every room (or every wall face in it). Native Revit dimensions: change their type, drag them, edit the text. Pick one with Edit to change them all. Sections and elevations: levels, slab thicknesses, overall height, sill and head of every opening, opening widths and grids, in the views you pick."),
                B("Pelvatra_Diagram", "Diagram View", "DiagramViewCommand", "diagram",
                "COMING SOON in the next update. Presentation diagram of the 3D view: every element in one tone (slate grey by default), the floors of the levels you choose highlighted (gold), white section cut lines, a legend of the levels and the background colour - like an axonometric competition diagram. Six palettes or your own colours; makes a copy of the view.")));
            RibbonPanel panelEx = application.CreateRibbonPanel("Pelvatra", L("Exchange"));
            Reg(panelEx.AddItem(B("Pelvatra_ConnectStart", "Start\nConnect", "ConnectStartCommand", "connect",
                "Live link to SketchUp and 3ds Max: the 3D model with its colours, categories as tags / layers and the site goes to the other program, and every change you make in Revit follows it a moment later. Installs the small Pelvatra Connect receiver in SketchUp / 3ds Max by itself.")));
            // Three stacked buttons, each running its own command class.
            Reg(panelEx.AddStackedItems(
                B("Pelvatra_ConnectPush", "Push Changes", "ConnectPushCommand", "connectpush",
                "Send your changes now: only the elements that changed since the last time are rebuilt in SketchUp / 3ds Max."),
                B("Pelvatra_ConnectSync", "Sync", "ConnectSyncCommand", "connectsync",
                "Send the whole model again (after changing materials, visibility or the 3D view)."),
                B("Pelvatra_ConnectStop", "Stop Connect", "ConnectStopCommand", "connectstop",
                "Stop the live link. The model stays in SketchUp / 3ds Max.")
                ));
            // A second column of two stacked buttons in the same panel.
            Reg(panelEx.AddStackedItems(
                B("Pelvatra_ConnectReceive", "Receive", "ConnectReceiveCommand", "connectreceive",
                "Bring a SketchUp or 3ds Max model into Revit as real Revit elements: walls (with their doors and windows), floors, roofs, ceilings and levels are recognised; furniture becomes families; everything else keeps its exact shape as a Generic Model. In SketchUp / 3ds Max use Send to Revit; Pelvatra then shows what it found before building."),
                B("Pelvatra_Older", "Older Revit", "TransferCommand", "older",
                "COMING SOON in the next update. Save for an older Revit: export this project to an Pelvatra transfer file, then rebuild it in any older Revit (2024 and later) with Pelvatra: walls, floors, roofs, ceilings, doors, windows, rooms, levels, grids, types, materials, views and sheets as native elements; everything else with its exact shape.")));
            // The last panel, holding the Account button.
            RibbonPanel panelAGlobal = application.CreateRibbonPanel("Pelvatra", L("Pelvatra"));
            Reg(panelAGlobal.AddItem(B("Pelvatra_Account", "Account", "AccountCommand", "user",
                "Sign in with Google or your e-mail, see your plan, AI credits and computers, manage or cancel your subscription.")));

            // Keep the ribbon's look applied while Revit is idle.
            try
            {
                // The handler runs on every Idling event for the whole session, so
                // RibbonLook.Apply is called repeatedly rather than once. The subscription comes
                // after every Reg call above has passed its items to Core.RibbonLook.Register.
                application.Idling += (s, e) => Core.RibbonLook.Apply();
            }
            catch { }
            // RefreshQuietly and Warmup.Start are wrapped, so their failures are swallowed. The
            // three Register calls between them receive the application and are not wrapped.
            try { Core.PelvatraCloud.RefreshQuietly(); } catch { }
            Core.AutoUpdate.Register(application);
            Core.LiveLink.Register(application);
            UI.UpdateCheck.Register(application);
            try { Core.Warmup.Start(); } catch { }
            return Result.Succeeded;
        }

        /// <summary>
        /// Maps a button name to its icon key; for example, the Edit button's name maps to "edit".
        /// B fills it and Reg reads it. A later B call with the same name overwrites the earlier
        /// key.
        /// </summary>
        private static Dictionary<string, string> iconOf = new Dictionary<string, string>();
        /// <summary>
        /// Brief tooltips keyed by button name. For a name found here, B uses the entry as ToolTip
        /// and moves the full text to LongDescription; a name without an entry keeps the full text
        /// as its tooltip. Each entry passes through UI.Loc.T before use.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> Short = new System.Collections.Generic.Dictionary<string, string>
        {
            { "Pelvatra_Edit", "Change the design of any element Pelvatra made: its window opens again with its settings." },
            { "Pelvatra_Site", "Bring a real site from the map: the terrain with its real levels, streets, water, buildings and trees." },
            { "Pelvatra_Topo", "Place a building on sloped ground: a graded pad, basements, cut and fill." },
            { "Pelvatra_Landscape", "Shape a floor into a landscape: only what you draw rises, each shape with its profile and material." },
            { "Pelvatra_Masses", "Engineered towers, supertall form studies and organic masses, with floors and a facade skin." },
            { "Pelvatra_Morphology", "Concept massing step by step (split, shift, twist, carve...) shown as a diagram." },
            { "Pelvatra_Zoning", "Zoning and bubble diagrams on a plan, in any colour and style." },
            { "Pelvatra_Generate", "A parametric facade on walls or any face: choose a type, then a style." },
            { "Pelvatra_Kinetic", "A kinetic fin facade with motion curves you draw." },
            { "Pelvatra_Floor", "Patterns on floors, roofs and ceilings: tiles, pavers, inlays and gratings." },
            { "Pelvatra_Text", "3D lettering or your logo on straight or curved walls." },
            { "Pelvatra_Cornices", "Classical and modern mouldings, with corbels, along the walls." },
            { "Pelvatra_Dome", "40 structural and parametric domes with real mullion grids." },
            { "Pelvatra_SpaceFrame", "Space frames and grid shells on any surface." },
            { "Pelvatra_Canopies", "Parametric canopies: trees, umbrellas, waves, shells, sails and perforated roofs." },
            { "Pelvatra_Library", "Furnish a room automatically, or place a family from your library." },
            { "Pelvatra_Array", "Array any element: linear, grid, radial, spiral or wave, with variation." },
            { "Pelvatra_AIChat", "Chat with Pelvatra AI: it builds, edits and documents your model." },
            { "Pelvatra_Render", "A professional AI render of the current view." },
            { "Pelvatra_Image3D", "A photo of an object becomes a 3D model with its colours." },
            { "Pelvatra_Plan3D", "A furnished floor plan (image or PDF) becomes a Revit model." },
            { "Pelvatra_BOQ", "Bill of quantities for the whole project, exported to Excel." },
            { "Pelvatra_Dims", "One-click dimensions in plans, sections and elevations." },
            { "Pelvatra_Diagram", "A presentation diagram of the 3D view (coming soon)." },
            { "Pelvatra_ConnectStart", "A live link to SketchUp and 3ds Max." },
            { "Pelvatra_ConnectPush", "Send only what changed to SketchUp / 3ds Max." },
            { "Pelvatra_ConnectSync", "Send the whole model again." },
            { "Pelvatra_ConnectStop", "Stop the live link (the model stays in SketchUp / 3ds Max)." },
            { "Pelvatra_ConnectReceive", "Bring a SketchUp or 3ds Max model in as real Revit elements." },
            { "Pelvatra_Older", "Save this project for an older Revit (coming soon)." },
            { "Pelvatra_Account", "Your plan, AI credits, computers and subscription." },
            { "Pelvatra_Learn", "A gallery of real design examples from every tool, and tutorials (works offline)." },
        };

        /// <summary>Adds a push button with the icon that matches its name.</summary>
        private static void Add(RibbonPanel panel, string name, string text, string path, string cls, string icon, string tip)
        {
            // Builds and adds a button in one step, using a caller-supplied assembly path. Unlike
            // B, it sets only the full tooltip, ignores Short and records nothing in iconOf, so
            // Reg would find no icon key for its item.
            PushButtonData bd = new PushButtonData(name, Label_(text), path, "RevitParametricFacade.Commands." + cls);
            bd.ToolTip = UI.Loc.T(tip);
            Icons.Apply(bd, "Pelvatra." + icon + "32.png", "Pelvatra." + icon + "16.png");
            panel.AddItem(bd);
        }

        /// <summary>
        /// Builds the data for one push button. The command class is
        /// RevitParametricFacade.Commands.&lt;cls&gt; in this assembly, and the icons are the
        /// embedded resources Pelvatra.&lt;icon&gt;32.png and Pelvatra.&lt;icon&gt;16.png.
        /// </summary>
        private static PushButtonData B(string name, string text, string cls, string icon, string tip)
        {
            // The location is looked up only once; every button after the first reuses the cached
            // path.
            if (asmPath == null) asmPath = Assembly.GetExecutingAssembly().Location;
            // The command class name is composed from cls: "DomeCommand" becomes
            // RevitParametricFacade.Commands.DomeCommand.
            PushButtonData bd = new PushButtonData(name, Label_(text), asmPath, "RevitParametricFacade.Commands." + cls);
            // The full tip is translated once and becomes either the tooltip or the long
            // description below.
            string displayed = UI.Loc.T(tip);
            string brief;
            // With a Short entry, the brief line becomes ToolTip and the full text goes to
            // LongDescription, which Revit shows in the extended tooltip. That assignment sits in
            // a try, so a failing setter leaves only the short tooltip.
            if (Short.TryGetValue(name, out brief))
            {
                bd.ToolTip = UI.Loc.T(brief);
                try { bd.LongDescription = displayed; } catch { }
            }
            else bd.ToolTip = displayed;
            Icons.Apply(bd, "Pelvatra." + icon + "32.png", "Pelvatra." + icon + "16.png");
            // Recorded whether or not Icons.Apply found an image, because Apply swallows its own
            // failures. Reg looks the key up after the item is added to a panel.
            iconOf[name] = icon;
            return bd;
        }

        /// <summary>
        /// Reads Name by reflection from the item that AddItem or AddStackedItems returned. That
        /// name is the one given to the PushButtonData, so it matches the iconOf key. Null items
        /// and names without a recorded key are skipped. Any exception is swallowed, so a
        /// RibbonLook failure cannot stop the ribbon being built.
        /// </summary>
        private static void Reg(RibbonItem item)
        {
            try
            {
                if (item == null) return;
                var np = item.GetType().GetProperty("Name");
                var nm = np != null ? np.GetValue(item, null) as string : null;
                string icon;
                if (nm != null && iconOf.TryGetValue(nm, out icon))
                    Core.RibbonLook.Register(item, icon);
            }
            catch { }
        }

        /// <summary>
        /// Overload for stacked groups: registers each returned item in turn and ignores a null
        /// list.
        /// </summary>
        private static void Reg(IList<RibbonItem> items)
        {
            if (items == null) return;
            foreach (var it in items) Reg(it);
        }

        /// <summary>A ribbon label: the English wording for an English Revit, the
        /// translated one for any other language.</summary>
        private static string L(string s) { return UI.Loc.T(s); }

        /// <summary>A button label localised together with its line breaks.</summary>
        private static string Label_(string text)
        {
            // In an English Revit the label is returned unchanged, line breaks included.
            if (UI.Loc.English) return text;
            // Line breaks become spaces so the lookup uses the one-line form; for example,
            // "Smart\nArray" is looked up as "Smart Array".
            string flat = text.Replace("\n", " ");
            string t = UI.Loc.T(flat);
            // If the translation equals the flat text, or the label never had a break, t is
            // returned as is. An untranslated two-line label therefore shows on one line in a
            // non-English Revit.
            if (t == flat || !text.Contains("\n")) return t;
            // Two lines, like the English label (a break near the middle,
            // at a word boundary).
            int cut = t.IndexOf(' ', Math.Max(0, t.Length / 2 - 4));
            // The search for a space starts four characters before the middle. For a 20-character
            // translation it starts at index 6, and a space at index 7 splits the text into the
            // first 7 characters and the rest. If no space follows that point, the last space is
            // used instead.
            if (cut < 0) cut = t.LastIndexOf(' ');
            // A cut of -1 (no space at all) or 0 (a single leading space) leaves no usable split,
            // so the text stays on one line.
            if (cut <= 0) return t;
            // The space at cut is dropped and replaced by the line break.
            return t.Substring(0, cut) + "\n" + t.Substring(cut + 1);
        }

        /// <summary>
        /// Takes no action at shutdown and reports success.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
