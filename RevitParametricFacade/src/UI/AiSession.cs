/*
 * Runs a multi-step conversation in which a remote chat model builds in the open Revit model
 * through tools. Ask puts the prompt, any attached picture or PDF and a fresh read of the scene
 * into a user message, trims older history, and then calls Loop. Loop sends Messages to the cloud
 * chat call, runs each tool_use block against Revit and appends the matching tool_result blocks,
 * until the model answers without tools. After the main loop, Ask may run up to three
 * picture-based review rounds against the attached reference, or one final check against the
 * prompt text. Progress goes out through Begin and End on the Step event, and model text through
 * Said.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// Keeps an AI conversation across prompts, so later prompts can build on what is already in
    /// the model ("also add two windows on the side"). The messages are Anthropic-format blocks;
    /// the model's replies come from Pelvatra Cloud.
    /// </summary>
    public class AiSession
    {
        /// <summary>
        /// Full history sent on every chat call, as dictionaries with role and content. Ask and
        /// Loop append to it in user / assistant order. Trim and KeepLastPictures rewrite older
        /// entries in place, and Trim drops whole old exchanges once there are more than 80
        /// entries.
        /// </summary>
        public readonly List<object> Messages = new List<object>();

        /// <summary>Last turn: the cancel button. Checked between model steps and tool calls.</summary>
        public volatile bool Cancel;

        /// <summary>Last turn hit the step limit without a final answer - the work is saved, say so.</summary>
        public bool OutOfSteps;

        /// <summary>Tokens left in the user's balance from the last reply (-1 = unknown this turn).</summary>
        public int Remaining = -1;

        /// <summary>Ask to delete elements. False = declined.</summary>
        public Func<string, bool> Confirm;

        /// <summary>Every text the model says during a turn.</summary>
        public event Action<string> Said;

        /// <summary>Every tool step: id, what it does, state (0=running, 1=done, 2=failed, 3=reasoning done...).</summary>
        public event Action<int, string, int> Step;

        /// <summary>
        /// Last id handed out by Begin. Ids start at 1 and only grow, so a Step listener can match
        /// each End to its Begin.
        /// </summary>
        int stepId;

        // The picture the user attached this turn - what plan_to_3d reads
        byte[] planImage;

        // One reading per picture, no matter how many times the turn re-reads it (review rounds)
        PlanReading planRead;
        /// <summary>
        /// The array planRead was made from. PlanTo3DTool compares references, not bytes, so review
        /// rounds that reuse the same array skip the read, while a newly attached picture is read
        /// again.
        /// </summary>
        byte[] planReadOf;

        /// <summary>Add the plan_to_3d tool to the list the model is shown (description + input schema).</summary>
        static List<object> WithPlanTool(List<object> t)
        {
            // Inserted at index 0 of the list it is given, so plan_to_3d comes first among the
            // tool definitions. The list is changed in place and also returned for the static
            // initializer.
            t.Insert(0, MiniJson.Obj(
                "name", "plan_to_3d",
                "description", "MODEL A FLOOR PLAN DRAWING. Whenever the user's attached picture is a floor plan (architectural plan, sketch plan, CAD/PDF plan) and they want it in Revit (raise / model / build / extrude the plan, walls, doors, windows...), call this FIRST instead of drawing walls by eye: Pelvatra's dedicated plan reader reads every wall (exterior / interior / glass / low), door, window, stair, room name and furniture piece from the picture and builds them as real Revit walls, doors, windows, floors, rooms, stairs and furniture, to scale. Takes 1-3 minutes. Afterwards check with look_at_model / query_elements and complete what is missing (roofs, upper floors, more detail) with the other tools. Scale: read from the dimensions on the plan; if the result says no dimension could be read, call again with width_m = the building's overall width (left to right) in meters (the reading is reused, not repeated).",
                "input_schema", MiniJson.Obj(
                    "type", "object",
                    "properties", MiniJson.Obj(
                        "width_m", MiniJson.Obj("type", "number",
                            "description", "Overall width of the building left to right in meters - only when the plan has no readable dimension"),
                        "level", MiniJson.Obj("type", "string",
                            "description", "Level to build on (default: the lowest level)"),
                        "wall_height", MiniJson.Obj("type", "number",
                            "description", "Wall height in meters (default 3.0)"),
                        "x", MiniJson.Obj("type", "number",
                            "description", "Where the plan's lower-left corner goes, x in meters (default 0)"),
                        "y", MiniJson.Obj("type", "number",
                            "description", "Where the plan's lower-left corner goes, y in meters (default 0)"),
                        "furniture", MiniJson.Obj("type", "boolean",
                            "description", "Also place the furniture drawn on the plan (default true)"),
                        "notes", MiniJson.Obj("type", "string",
                            "description", "Hints for the reader, e.g. 'the hatched walls are exterior', 'scale bar is 5 m'")))));
            return t;
        }

        /// <summary>Tool plan_to_3d: read the picture's plan and build it. Returns the tool result JSON.</summary>
        string PlanTo3DTool(Dictionary<string, object> a, int sid, Func<string, Dictionary<string, object>, string> labelOf)
        {
            // planImage is only replaced when Ask receives a new JPEG, so a plan attached on an
            // earlier turn is still used by later turns.
            byte[] img = planImage;
            // Thrown rather than returned, so Loop turns it into a tool_result with is_error and
            // the model reads the message.
            if (img == null)
                throw new InvalidOperationException("No plan picture is attached to this request. Ask the user to attach the floor plan image (PNG / JPG) and send the request again.");

            // One reading per picture for the whole turn (review rounds call this again)
            if (planRead == null || planReadOf != img)
            {
                // The reading reports progress through End with state 0, which updates the text of
                // the running step sid instead of closing it.
                planRead = PlanTo3DDialog.ReadForAi(img, MiniJson.Str(a, "notes", ""),
                    st => End(sid, st, 0));
                planReadOf = img;
            }
            PlanReading r = planRead;
            // A missing or non-positive width_m reads as 0, meaning the plan's own scale is used.
            double w = MiniJson.Num(a, "width_m", 0);
            // A positive width_m wins over a scale read on the plan. Example: width_m 12 and
            // WallsWidthPx 600 give 12 / 600 = 0.02 m per pixel. With neither, the scale stays 0.
            double scale = (w > 0 && r.WallsWidthPx > 1) ? w / r.WallsWidthPx : (r.HasScale ? r.ReadScale : 0);
            // Returned as ok false instead of thrown, so the model can call again with width_m.
            // The cached reading lets that second call skip the slow read.
            if (scale <= 0)
                return MiniJson.Write(MiniJson.Obj(
                    "ok", false, "walls_read", r.Walls.Count,
                    "error", "No dimension could be read on the plan. Estimate the building's overall width (left to right) in meters from the drawing (room sizes, doors ~0.9 m, beds ~2 m) and call plan_to_3d again with width_m."));

            // Geometry is scaled before any Revit work, so a picture with no walls fails before a
            // transaction is opened.
            PlanBuild b = PlanTo3D.Build(r, scale);
            if (b.Walls.Count == 0)
                throw new InvalidOperationException("No walls could be read on this picture - is it a floor plan? Use a clearer, larger plan image (one floor, no title block).");

            // Another progress update on the same step, still state 0, so it stays running until
            // Loop closes it.
            End(sid, "Building the plan in Revit: " + b.Walls.Count + " walls, "
                + b.Openings.Count + " doors and windows", 0);

            string level = MiniJson.Str(a, "level", "");
            double wh = MiniJson.Num(a, "wall_height", 0);
            // Furniture stays on unless the input holds a real boolean false. A missing key, a
            // string or a number all keep it on.
            bool furn = !a.ContainsKey("furniture") || !(a["furniture"] is bool) || (bool)a["furniture"];
            double px = MiniJson.Num(a, "x", 0), py = MiniJson.Num(a, "y", 0);

            return RevitBridge.Call(app =>
            {
                Autodesk.Revit.DB.Document doc = app.ActiveUIDocument.Document;
                PlanSettings st = new PlanSettings { Level = level, Furniture = furn };
                // Only heights strictly between 1.5 and 30 m are applied. Anything else, including
                // the default 0, leaves PlanSettings' own wall height.
                if (wh > 1.5 && wh < 30) st.WallHeight = wh;
                var mats = Commands.FacadeRunner.CollectMaterials(doc);
                // Example: x = 3 m becomes 3 / 0.3048 ≈ 9.84 ft. z stays 0, since the level is
                // chosen by st.Level.
                Autodesk.Revit.DB.XYZ origin = new Autodesk.Revit.DB.XYZ(
                    px / 0.3048, py / 0.3048, 0);   // plain meters -> feet

                // The group merges the transactions opened by PlanTo3DService.Build into one undo
                // entry through Assimilate. Any exception rolls them all back and is rethrown to
                // Loop, which reports it as a failed tool call.
                var tg = new Autodesk.Revit.DB.TransactionGroup(doc, "Pelvatra AI - plan to 3D");
                tg.Start();
                string res;
                try
                {
                    res = Commands.PlanTo3DService.Build(doc, b, st, origin, mats);
                    tg.Assimilate();
                }
                catch { tg.RollBack(); throw; }

                // Show the result (plan / 3D) so the user sees it without opening views by hand
                try { AiBuild.ShowBuildView(app.ActiveUIDocument); } catch { }

                // Openings are split only by IsDoor, so every opening that is not a door is
                // reported as a window.
                int nd = 0, nw = 0;
                foreach (PlanOpening o in b.Openings) { if (o.IsDoor) nd++; else nw++; }
                var roomNames = new List<object>();
                foreach (ReadRoom rm in b.Rooms) roomNames.Add(rm.Name);

                // The scale label reads 'read on the plan' only when the plan had a scale and
                // width_m was not positive. The skipped list holds at most 10 distinct notes.
                return MiniJson.Write(MiniJson.Obj(
                    "ok", true,
                    "built", res,
                    "size_m", new List<object> { Math.Round(b.Width, 2), Math.Round(b.Depth, 2) },
                    "lower_left_m", new List<object> { px, py },
                    "walls", b.Walls.Count, "doors", nd, "windows", nw,
                    "stairs", b.Stairs.Count, "rooms", roomNames,
                    "furniture", furn ? b.Furniture.Count : 0,
                    "scale", r.HasScale && w <= 0 ? "read on the plan" : "from width_m",
                    "skipped", b.Notes.Distinct().Take(10).ToList<object>(),
                    "next", "Check with look_at_model (top + 3D) against the plan picture; add what is missing (roof, more levels, terraces) with the other tools."));
            }, 600000);
        }

        /// <summary>
        /// Walks the history newest first, counting images nested inside tool_result blocks of user
        /// messages. Every image past the newest keep is replaced by a text placeholder. Example:
        /// keep 1 with three screenshots leaves only the newest; keep 0 replaces all. Images placed
        /// directly in a user message, such as attachments and review pictures, are not touched.
        /// </summary>
        void KeepLastPictures(int keep)
        {
            int n = 0;
            for (int i = Messages.Count - 1; i >= 0; i--)
            {
                var msg = Messages[i] as Dictionary<string, object>;
                var c = msg != null && MiniJson.Str(msg, "role", "") == "user" ? msg["content"] as List<object> : null;
                if (c == null) continue;
                foreach (object o in c)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null || MiniJson.Str(d, "type") != "tool_result") continue;
                    var rc = d.ContainsKey("content") ? d["content"] as List<object> : null;
                    if (rc == null) continue;
                    for (int j = 0; j < rc.Count; j++)
                    {
                        var cd = rc[j] as Dictionary<string, object>;
                        if (cd != null && MiniJson.Str(cd, "type") == "image" && ++n > keep)
                            rc[j] = MiniJson.Obj("type", "text", "text", "[an earlier picture of the model]");
                    }
                }
            }
        }

        /// <summary>
        /// Shortcut for a turn without a PDF.
        /// </summary>
        public void Ask(string text, byte[] jpeg) { Ask(text, jpeg, null, null); }

        /// <summary>One round of work: plan, build with the tools, check the result.</summary>
        public void Ask(string text, byte[] jpeg, byte[] pdf, string pdfName)
        {
            // Blocks go in a fixed order: picture, PDF, scene context, and the prompt text last.
            var content = new List<object>();
            if (jpeg != null)
                content.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                    "type", "base64", "media_type", "image/jpeg", "data", Convert.ToBase64String(jpeg))));
            // A missing pdfName becomes attachment.pdf.
            if (pdf != null)
                content.Add(MiniJson.Obj("type", "document", "source", MiniJson.Obj(
                    "type", "base64", "media_type", "application/pdf", "data", Convert.ToBase64String(pdf)), "title", pdfName ?? "attachment.pdf"));

            // The model's context: the current Revit scene, read in real time when this turn is sent
            int cid = Begin("Reading scene");
            string ctx;
            try
            {
                // The scene is read fresh on every turn, so the model also sees changes made by
                // hand since its last reply.
                ctx = RevitBridge.Call(app => MiniJson.Write(AiTools.Context(app)), 60000);
                // A successful read closes the step with state 4. A failed read closes it with
                // state 2 and still sends the error as a small JSON object, so the turn goes on
                // without a scene.
                End(cid, "Reading scene", 4);
            }
            catch (Exception ex)
            {
                ctx = "{\"error\":" + MiniJson.Write(ex.Message) + "}";
                End(cid, "Reading scene - " + ex.Message, 2);
            }
            // The scene text is capped at 60000 characters to bound the size of each message.
            if (ctx.Length > 60000) ctx = ctx.Substring(0, 60000);
            // Starts with CtxTag, which Trim uses on later turns to find this block and replace it
            // with a placeholder.
            content.Add(MiniJson.Obj(
                "type", "text",
                "text", "[[REVIT MODEL]] Current Revit model (meters, project coordinates), read when this request was sent:\n" + ctx));

            content.Add(MiniJson.Obj("type", "text", "text", text));
            Messages.Add(MiniJson.Obj("role", "user", "content", content));
            // Trim runs after the new message is added and leaves the last message as it is, so
            // only older turns lose their pictures and scene texts.
            Trim();

            // Per-turn flags are reset here. usedTools is reset instead before each review round
            // and before the final check, which are the places that read it.
            Cancel = false;
            OutOfSteps = false;
            built = false;
            lastText = "";
            buildCalls = 0;
            usedPlan = false;
            if (jpeg != null) planImage = jpeg;   // the attached picture feeds plan_to_3d
            // The main build gets the full MaxRounds budget. The review rounds and final check
            // append further messages to the same history.
            Loop(MaxRounds);

            // Review: pictures of the result against the user's picture, fix what differs, again - 3 times while there is something to fix
            byte[] reference = jpeg ?? lastReference;
            // Kept across turns, so a follow-up prompt without a picture is still reviewed against
            // the last one attached.
            if (jpeg != null) lastReference = jpeg;
            for (int rev = 1; rev <= 3; rev++)
            {
                // A review needs a building tool to have run (built), a picture to compare with,
                // and a turn that was neither cancelled nor stopped for steps or context size.
                if (!built || Cancel || OutOfSteps || reference == null) break;
                // The first round reads a score the main loop may already have written. Score
                // returns -1 when there is none, which never reaches 88.
                int before = Score(lastText);
                if (before >= 88)
                {
                    int gid = Begin("Match with the reference  " + before + " %");
                    End(gid, "Match with the reference  " + before + " %", 1);
                    break;     // already close enough - stop before a costly round
                }
                int vid = Begin("Reviewing against the reference  ·  round " + rev + " of 3");
                string snap;
                try
                {
                    // look_at_model is run directly, outside the model's own tool calls, to get
                    // current pictures of the build.
                    snap = RevitBridge.Call(app => MiniJson.Write(AiBuild.RunTracked(app, "look_at_model",
                        new Dictionary<string, object>())), 120000);
                }
                catch (Exception ex)
                {
                    // A failed snapshot ends all review rounds and leaves the build as it is.
                    End(vid, "Review: " + ex.Message, 2);
                    break;
                }
                // Called before the review message is added. Older tool-result screenshots are
                // replaced, while the pictures placed in vc are plain user blocks that this pass
                // never touches.
                KeepLastPictures(1);
                var vc = new List<object>();
                vc.Add(MiniJson.Obj("type", "text", "text",
                    "REVIEW ROUND " + rev + " OF 3 (automatic quality check by Pelvatra). Picture 1 is the user's REFERENCE again:"));
                vc.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                    "type", "base64", "media_type", "image/jpeg",
                    "data", Convert.ToBase64String(reference))));
                // The snapshot's images are taken out of the JSON as separate image blocks, and
                // the rest of the object goes into the text, so the base64 data is sent only once.
                var snapObj = MiniJson.Parse(snap) as Dictionary<string, object>;
                var snapImgs = snapObj != null && snapObj.ContainsKey("_images")
                    ? snapObj["_images"] as List<object> : null;
                if (snapImgs != null)
                {
                    snapObj.Remove("_images");
                    foreach (object si in snapImgs)
                        if (si is string)
                            vc.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                                "type", "base64", "media_type", "image/jpeg", "data", (string)si)));
                }
                // The floor-plan wording is added only when plan_to_3d ran this turn. The closing
                // instruction asks for the OVERALL line that Score reads.
                vc.Add(MiniJson.Obj("type", "text", "text",
                    "Then what you built now: 3D, PLAN, ELEVATION (" + (snapObj != null ? MiniJson.Write(snapObj) : "") + ").\n"
                    + (usedPlan
                        ? "The reference is a FLOOR PLAN that plan_to_3d built: compare the PLAN picture with it room by room - every wall, door, window, stair and room must be there and in the right place. Fix with the native tools (create_walls, place_openings, modify_elements, delete_elements) - never with massing. Then make sure floors and a roof exist if the user asked for a complete building. "
                        : "")
                    + "Compare honestly, feature by feature, like a strict design director: (1) list every SIGNATURE FEATURE of the reference (volumes and how many, shifts / cantilevers, voids, setbacks, proportions width : height, roof, podium shape, facade rhythm, colours / zones, landscape) and give each a match score 0-100 against your build; (2) FIX everything under 85 now with the tools (replace a layer with build_massing replace=true, rebuild with run_csharp, add what is missing, correct proportions and positions) - more pieces and more detail where the reference has them; (3) only when every feature is 85 or more, answer with the scores and the line 'OVERALL: nn' (nn = the overall match 0-100). Never write 'OVERALL' before the fixes are built. Answer in the user's language."));
                Messages.Add(MiniJson.Obj("role", "user", "content", vc));
                // Reset so that only this round's own tool use and text decide its outcome.
                usedTools = false;
                lastText = "";
                Loop(MaxRounds);
                int after = Score(lastText);
                // State 1 when the round changed something or gave a score, otherwise 4.
                End(vid, "Review round " + rev + (after >= 0 ? "  ·  match " + after + " %" : "")
                    + (usedTools ? "" : "  ·  no changes"),
                    usedTools || after >= 0 ? 1 : 4);
                // A round with no tool calls stops the review, whatever its score.
                if (!usedTools) break;
            }

            // Final check: a complete pass on the user's request before the model's closing message.
            // Anything missed in the main build gets built or corrected now (one pass, shorter than the main loop).
            if (reference == null && buildCalls >= 3 && !Cancel && !OutOfSteps)
            {
                // Runs only without a reference picture and after at least three create, place or
                // build calls; when a picture exists, the review rounds take its place.
                int fid = Begin("Final check against your request");
                string snap = null;
                try
                {
                    snap = RevitBridge.Call(app => MiniJson.Write(AiBuild.RunTracked(app, "look_at_model",
                        new Dictionary<string, object>())), 120000);
                }
                catch (Exception ex) { Log.Write("final check: " + ex.Message); }
                // Continues even when the snapshot failed. The message then asks the model to
                // check with query_elements instead.
                KeepLastPictures(1);
                var fc = new List<object>();
                var snapObj2 = snap != null ? MiniJson.Parse(snap) as Dictionary<string, object> : null;
                var imgs2 = snapObj2 != null && snapObj2.ContainsKey("_images")
                    ? snapObj2["_images"] as List<object> : null;
                if (imgs2 != null)
                {
                    snapObj2.Remove("_images");
                    foreach (object si in imgs2)
                        if (si is string)
                            fc.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                                "type", "base64", "media_type", "image/jpeg", "data", (string)si)));
                }
                // The prompt is quoted back, capped at 3000 characters.
                fc.Add(MiniJson.Obj("type", "text", "text",
                    "FINAL CHECK (automatic, by Pelvatra). "
                    + (imgs2 != null ? "These pictures show what is in the model now (3D, PLAN, ELEVATION; "
                        + MiniJson.Write(snapObj2) + "). " : "No picture could be taken - use query_elements to check. ")
                    + "Re-read the user's request word by word:\n\"" + (text.Length > 3000 ? text.Substring(0, 3000) : text) + "\"\n"
                    + "Make a checklist of EVERY requirement in it (each room / space and its size, counts, levels and heights, walls, doors, windows, roofs, stairs, materials, views or sheets, positions) and tick each against the model. "
                    + "Build or fix anything missing or wrong NOW with the tools. Then answer briefly in the user's language: what was built, and anything you could not do and why. Do not repeat work that is already right."));
                Messages.Add(MiniJson.Obj("role", "user", "content", fc));
                usedTools = false;
                lastText = "";
                // Capped at 40 rounds, or fewer if MaxRounds is lower.
                Loop(Math.Min(MaxRounds, 40));
                End(fid, "Final check" + (usedTools ? "  ·  fixed what was missing" : "  ·  everything asked is there"), 1);
            }
        }

        // Weight of the conversation: text counts as-is, an image counts as a fixed, smaller size (close to what it costs the model)
        long Weight()
        {
            // Sums an estimated size of every message; Loop stops the turn once the total passes
            // 2600000. A message whose content is not a list counts a flat 200.
            long w = 0;
            foreach (object m in Messages)
            {
                var md = m as Dictionary<string, object>;
                var c = md != null && md.ContainsKey("content") ? md["content"] as List<object> : null;
                if (c == null) { w += 200; continue; }
                foreach (object b in c) w += Size(b);
            }
            return w;
        }

        /// <summary>
        /// Images count the length of their base64 data. Tool results count the length of their
        /// string content, or the sum of their nested blocks. Any other block counts its text plus
        /// its serialized input plus 100, and a non-dictionary counts 100. Example: a tool_result
        /// holding a 1200-character string adds 1200.
        /// </summary>
        static long Size(object o)
        {
            var d = o as Dictionary<string, object>;
            if (d == null) return 100;
            string t = MiniJson.Str(d, "type");
            if (t == "image")
            {
                var src = d.ContainsKey("source") ? d["source"] as Dictionary<string, object> : null;
                return (src != null ? MiniJson.Str(src, "data") : "").Length;
            }
            if (t == "tool_result")
            {
                object c = d.ContainsKey("content") ? d["content"] : null;
                if (c is string) return ((string)c).Length;
                long n = 0;
                if (c is List<object>)
                    foreach (object x in (List<object>)c) n += Size(x);
                return n;
            }
            return MiniJson.Str(d, "text").Length
                + MiniJson.Write(d.ContainsKey("input") ? d["input"] : "").Length + 100;
        }

        /// <summary>
        /// Turn flags. built is set by building tools and gates the review. usedTools records
        /// whether a Loop call ran any tool. usedPlan adds the floor-plan wording to the review.
        /// buildCalls counts building calls for the final check.
        /// </summary>
        bool built;
        bool usedTools;
        bool usedPlan;
        /// <summary>
        /// Last attached picture, kept across turns for the review.
        /// </summary>
        byte[] lastReference;
        int buildCalls;

        /// <summary>"OVERALL: nn" in the review message = the percentage. -1 = not given.</summary>
        static int Score(string text)
        {
            // Finds the first 'OVERALL' followed by an ASCII or full-width colon and one to three
            // digits, in any case, and caps the result at 100. Example: 'overall: 92' gives 92,
            // 'OVERALL: 250' gives 100, and no match gives -1.
            if (string.IsNullOrEmpty(text)) return -1;
            var m = System.Text.RegularExpressions.Regex.Match(text, @"OVERALL\s*[:：]\s*(\d{1,3})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int n;
            return m.Success && int.TryParse(m.Groups[1].Value, out n) ? Math.Min(100, n) : -1;
        }

        /// <summary>
        /// Each round sends the whole history, appends the reply as an assistant message, runs
        /// every requested tool in order and appends all results as one user message. The loop ends
        /// on a reply without tool calls, on Cancel, at the context-size limit, or after maxRounds.
        /// OutOfSteps is set when it stops while the model still wanted tools.
        /// </summary>
        void Loop(int maxRounds)
        {
            bool limited = false;
            // Counts empty replies within this call; only the first two get a continue prompt.
            int bad = 0;
            for (int round = 0; round < maxRounds && !Cancel; round++)
            {
                // Checked before each call, so a long turn stops instead of sending an oversized
                // history.
                if (Weight() > 2600000)
                {
                    OutOfSteps = true;   // context full - stop, the build so far is saved
                    break;
                }
                int tid = Begin(round == 0 ? "Thinking" : "Planning the next step");
                List<object> blocks;
                string stop;
                int left;
                // A failed chat call closes the step as failed and rethrows, which ends the whole
                // turn for Ask's caller.
                try { blocks = PelvatraCloud.Chat(Messages, tools, null, out stop, out left); }
                catch { End(tid, "Thinking", 2); throw; }
                End(tid, "", 3);
                // A negative value means the reply carried no balance, so the previous value is
                // kept.
                if (left >= 0) Remaining = left;

                // 4.6 thinking: the signed thinking blocks must be sent back untouched on the next step
                // (they are hidden from the chat panel, never shown to the user)
                Messages.Add(MiniJson.Obj("role", "assistant", "content",
                    blocks.Count > 0
                    ? (object)blocks
                    : new List<object> { MiniJson.Obj("type", "text", "text", "(thinking)") }));

                var calls = new List<Dictionary<string, object>>();
                bool said = false;
                // lastText ends up holding the last non-blank text block of the reply. Each such
                // block also goes to Said, trimmed.
                foreach (object b in blocks)
                {
                    var blk = b as Dictionary<string, object>;
                    if (blk == null) continue;
                    string type = MiniJson.Str(blk, "type");
                    if (type == "text")
                    {
                        string t = MiniJson.Str(blk, "text");
                        if (t.Trim().Length > 0)
                        {
                            said = true;
                            lastText = t;
                            if (Said != null) Said(t.Trim());
                        }
                    }
                    else if (type == "tool_use") calls.Add(blk);
                }
                limited = calls.Count > 0;

                // An empty reply: the model ran out of steps or lost its place - ask it to go on (twice at most)
                if (!limited && !said)
                {
                    Log.Write("AI chat: empty answer (" + stop + "), asking to continue");
                    // bad++ < 2 lets two retries through (bad 0 and 1). Each retry still uses up a
                    // round. The third empty reply tells the user and breaks out below.
                    if (bad++ < 2)
                    {
                        Messages.Add(MiniJson.Obj("role", "user", "content", new List<object>
                        {
                            MiniJson.Obj("type", "text", "text",
                                "Continue now: start building with the tools right away, one part per step (do not plan everything in your head first - build, look, correct). Keep each thought short.")
                        }));
                        continue;
                    }
                    if (Said != null)
                        Said("I could not finish this request. Please send it again, or split it into smaller steps (for example: first the walls, then doors and windows, then floors and roofs).");
                }
                if (!limited) break;
                usedTools = true;

                var results = new List<object>();
                foreach (Dictionary<string, object> tc in calls)
                {
                    string name = MiniJson.Str(tc, "name");
                    string id = MiniJson.Str(tc, "id");
                    // A missing or non-object input becomes an empty dictionary, so tools never
                    // receive null.
                    Dictionary<string, object> input = tc.ContainsKey("input") ? tc["input"] as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();

                    // After a cancel, the remaining calls still get one tool_result each, so every
                    // tool_use in the assistant message has an answer.
                    if (Cancel)
                    {
                        results.Add(MiniJson.Obj("type", "tool_result", "tool_use_id", id, "content", "Stopped by the user.", "is_error", true));
                        continue;
                    }
                    // Deletion tools ask through Confirm when it is set; with no Confirm they run
                    // without asking. The count shown comes from the ids list, and is 0 when that
                    // list is absent.
                    if (AiTools.IsDestructive(name) && Confirm != null)
                    {
                        var ids = input.ContainsKey("ids") ? input["ids"] as List<object> : null;
                        string why = MiniJson.Str(input, "reason");
                        if (!Confirm("Pelvatra AI wants to delete " + (ids?.Count ?? 0) + " element(s)"
                            + (why.Length > 0 ? ":\n" + why : "") + "\n\nAllow?"))
                        {
                            results.Add(MiniJson.Obj("type", "tool_result", "tool_use_id", id, "content", "The user declined the deletion.", "is_error", true));
                            // A one-off step, closed at once as failed, so the declined deletion
                            // shows in the progress trail.
                            End(Begin("Deletion declined"), "Deletion declined", 2);
                            continue;
                        }
                    }

                    // These names mark the turn as built, which enables the review. Any other
                    // create_ or place_ tool only counts toward the three calls the final check
                    // needs. Example: create_walls sets both, while place_openings only adds to
                    // buildCalls.
                    if (name == "build_massing" || name == "run_csharp" || name == "pelvatra_tool" || name == "create_walls" || name == "create_floor" || name == "create_roof" || name == "plan_to_3d")
                    {
                        built = true;
                        buildCalls++;
                    }
                    else if (name.StartsWith("create_") || name.StartsWith("place_"))
                        buildCalls++;
                    int kid = Begin(Label(name, input));
                    bool err = false;
                    if (name == "plan_to_3d") usedPlan = true;
                    string res;
                    try
                    {
                        // plan_to_3d runs here in the session, since it needs the attached picture
                        // and its cached reading. Every other tool goes to AiBuild.RunTracked with
                        // the Revit application.
                        res = name == "plan_to_3d"
                            ? PlanTo3DTool(input, kid, null)
                            : RevitBridge.Call(
                                app => MiniJson.Write(AiBuild.RunTracked(app, name, input)), 600000);
                    }
                    catch (Exception ex) { res = ex.Message; err = true; }
                    // Any exception becomes the result text with err set, so one failed tool does
                    // not end the turn.
                    Log.Write("AI tool " + name + (err ? " FAILED: " : ": ")
                        + (res.Length > 300 ? res.Substring(0, 300) : res));
                    // A tool may hand back a rendered picture (look_at_model / screenshot) for the model to see
                    object content = res;
                    // A plain text search decides whether to parse. '_images' holds a list of
                    // base64 JPEGs and '_image' a single one; each becomes an image block,
                    // followed by the JSON without the picture data.
                    if (!err && res.IndexOf("\"_images\"", StringComparison.Ordinal) >= 0)
                    {
                        var o = MiniJson.Parse(res) as Dictionary<string, object>;
                        var imgs = o?["_images"] as List<object>;
                        if (imgs != null)
                        {
                            o.Remove("_images");
                            res = MiniJson.Write(o);
                            var parts = new List<object>();
                            foreach (object jb in imgs)
                                if (jb is string)
                                    parts.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                                        "type", "base64", "media_type", "image/jpeg", "data", (string)jb)));
                            parts.Add(MiniJson.Obj("type", "text", "text", res));
                            content = parts;
                        }
                    }
                    else if (!err && res.IndexOf("\"_image\"", StringComparison.Ordinal) >= 0)
                    {
                        var o = MiniJson.Parse(res) as Dictionary<string, object>;
                        string jpg = o != null ? MiniJson.Str(o, "_image", null) : null;
                        if (jpg != null)
                        {
                            o.Remove("_image");
                            res = MiniJson.Write(o);
                            var parts = new List<object>();
                            parts.Add(MiniJson.Obj("type", "image", "source", MiniJson.Obj(
                                "type", "base64", "media_type", "image/jpeg", "data", jpg)));
                            parts.Add(MiniJson.Obj("type", "text", "text", res));
                            content = parts;
                        }
                    }
                    End(kid, AiTools.Describe(name, input, res, err), err ? 2 : 1);
                    // Only plain string results are cut at 60000 characters. Results split into
                    // picture and text blocks are sent whole.
                    if (content is string && ((string)content).Length > 60000)
                        content = ((string)content).Substring(0, 60000) + "...(cut)";
                    results.Add(err
                        ? MiniJson.Obj("type", "tool_result", "tool_use_id", id, "content", content, "is_error", true)
                        : MiniJson.Obj("type", "tool_result", "tool_use_id", id, "content", content));
                }
                // All results go back in one user message, in the same order as the calls.
                Messages.Add(MiniJson.Obj("role", "user", "content", results));
                // Cut off by max_tokens between calls - the tool blocks are done, so call again to continue
                if (stop == "max_tokens") { limited = true; break; }
                // Reaching the last round right after running tools means the model did not get to
                // give its answer.
                if (round == maxRounds - 1) OutOfSteps = true;
            }
            // Also covers the max_tokens break and a loop that used up its rounds while still
            // calling tools. A cancelled turn is not marked.
            if (limited && !Cancel) OutOfSteps = true;
        }

        // What to show for each step (what the agent is doing - show it on the panel, not raw JSON)
        static string Label(string name, Dictionary<string, object> input)
        {
            // build_massing shows its step, else its layer, else 'massing'. Unknown names are
            // shown with underscores turned to spaces, e.g. place_openings shows as 'Executing ·
            // place openings'.
            switch (name)
            {
                case "look_at_model": return "Looking at the model";
                case "plan_to_3d": return "Reading the plan  ·  walls, doors, windows, stairs, rooms";
                case "build_massing": return "Building  ·  " + MiniJson.Str(input, "step", MiniJson.Str(input, "layer", "massing"));
                case "run_csharp": return "Executing script  ·  " + MiniJson.Str(input, "title", "C#");
                case "query_elements":
                case "get_model_info":
                case "get_element": return "Reading scene";
                case "clear_build": return "Clearing the build";
                case "save_dynamo_graph": return "Saving the Dynamo graph";
                default: return "Executing  ·  " + name.Replace('_', ' ');
            }
        }

        /// <summary>
        /// Prefix of the scene block that Ask adds; Trim recognizes old scene blocks by it.
        /// </summary>
        const string CtxTag = "[[REVIT MODEL]] ";

        // Last text from the model in the turn - the review message reads the "OVERALL: nn" percentage out of it
        string lastText = "";

        /// <summary>
        /// Shrinks older history before each turn. Old scene texts, attachments and thinking blocks
        /// become short placeholders, tool-result screenshots are replaced, and whole old exchanges
        /// are dropped once there are more than 80 messages.
        /// </summary>
        void Trim()
        {
            // The LAST picture the user attached is kept, so the review can compare against it later
            int ref0 = -1;
            // Finds the newest user message that has a direct image block. It is skipped below, so
            // that reference stays visible to the model.
            for (int i = Messages.Count - 1; i >= 0 && ref0 < 0; i--)
            {
                var um = Messages[i] as Dictionary<string, object>;
                var c = um != null && MiniJson.Str(um, "role", "") == "user" && um.ContainsKey("content")
                    ? um["content"] as List<object> : null;
                if (c != null)
                    foreach (object o in c)
                        if (o is Dictionary<string, object> d2 && MiniJson.Str(d2, "type") == "image") { ref0 = i; break; }
            }
            // Stops before the last message, which is the prompt just added.
            for (int i = 0; i < Messages.Count - 1; i++)
            {
                if (i == ref0) continue;
                var msg = Messages[i] as Dictionary<string, object>;
                var c = msg != null && msg.ContainsKey("content") ? msg["content"] as List<object> : null;
                if (c == null) continue;
                // Assistant messages keep their text and tool_use blocks; only the thinking blocks
                // are removed.
                if (MiniJson.Str(msg, "role") == "assistant")
                {
                    // 4.6 thinking: the signed thinking blocks may only go back on the reply right after them - drop older ones
                    c.RemoveAll(o =>
                    {
                        string t = (o as Dictionary<string, object>) != null ? MiniJson.Str((Dictionary<string, object>)o, "type", "") : "";
                        return t == "thinking" || t == "redacted_thinking";
                    });
                    // An assistant message left empty gets a placeholder, so no message is sent
                    // with empty content.
                    if (c.Count == 0) c.Add(MiniJson.Obj("type", "text", "text", "(done)"));
                    continue;
                }
                for (int k = 0; k < c.Count; k++)
                {
                    var b = c[k] as Dictionary<string, object>;
                    if (b == null) continue;
                    // Text blocks are matched by CtxTag, so the prompt text itself is kept.
                    if (MiniJson.Str(b, "type") == "text" && MiniJson.Str(b, "text").StartsWith(CtxTag))
                        c[k] = MiniJson.Obj("type", "text", "text", "[the model as it was at an earlier request]");
                    else if (MiniJson.Str(b, "type") == "image")
                        c[k] = MiniJson.Obj("type", "text", "text", "[an image the user attached earlier]");
                    else if (MiniJson.Str(b, "type") == "document")
                        c[k] = MiniJson.Obj("type", "text", "text", "[a PDF the user attached earlier]");
                }
            }
            // Every screenshot inside old tool results is replaced; the review and final check add
            // their own fresh ones.
            KeepLastPictures(0);

            // Drop whole old exchanges (oldest user message -> next user message) past 80 entries
            while (Messages.Count > 80)
            {
                // Searches from index 2 for the next real prompt and removes everything before it,
                // so the history always starts at a prompt and no tool_result is left without its
                // tool_use. Example: 85 messages with the next prompt at index 12 leave 73. If no
                // prompt is found, the loop stops, even above 80.
                int start = -1;
                for (int k = 2; k < Messages.Count - 1; k++)
                    if (IsUserText(Messages[k])) { start = k; break; }
                if (start < 0) break;
                Messages.RemoveRange(0, start);
            }
        }

        /// <summary>
        /// True for a user message that is a real prompt: its content is not a list, or is a list
        /// with no tool_result block.
        /// </summary>
        static bool IsUserText(object o)
        {
            var m = o as Dictionary<string, object>;
            if (m == null || MiniJson.Str(m, "role") != "user") return false;
            var c = m["content"] as List<object>;
            if (c == null) return true;
            foreach (object b in c)
            {
                var d = b as Dictionary<string, object>;
                if (d != null && MiniJson.Str(d, "type") == "tool_result") return false;
            }
            return true;
        }

        /// <summary>
        /// Built once for all sessions: the shared definitions with plan_to_3d in front.
        /// </summary>
        static readonly List<object> tools = WithPlanTool(AiTools.Definitions());
        /// <summary>
        /// Round budget for the main build and for each review round; the final check uses at most
        /// 40.
        /// </summary>
        public int MaxRounds = 90;

        // Progress trail
        int Begin(string text) { int id = ++stepId; if (Step != null) Step(id, text, 0); return id; }
        /// <summary>
        /// Begin raises Step with a new id and state 0. End raises it again for that id with the
        /// final text and state: 1 done, 2 failed, 3 after a model reply, 4 for the scene read and
        /// for a review round without changes. Both do nothing when no one listens.
        /// </summary>
        void End(int id, string text, int state) { if (Step != null) Step(id, text, state); }
    }
}
