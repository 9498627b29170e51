/*
 * Fillets the corners of one or more selected curves interactively and adds filleted copies to the
 * document. Each curve becomes a polyline in one of three ways: directly, from vertices and radii
 * stored in the user dictionary by an earlier confirmed run of this command, or by approximation.
 * The corners of all polylines go into one flat list, with a parallel list of owning polyline
 * indices shared by a FilletConduit and a FilletMouseCallback. A GetPoint loop handles typed
 * radii, select-all, reset, Enter and Esc, and rebuilds previews after each change. On confirm the
 * corners are regrouped per polyline, each filleted curve is added with the source attributes, and
 * its vertices and radii are stored for the next run.
 */
using InsightDraw.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace InsightDraw.Commands
{
    public class PolylineFillet : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "PolylineFillet"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select polylines to fillet");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            // At least one curve is required, with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();

            // Passed as useOriginal; being false here means previously filleted curves also hand
            // back their stored radii.
            bool forceConvert = false;
            var polylines = new List<Polyline>();
            var objRefs = new List<ObjRef>();
            var origSavedRadii = new List<List<double>>(); // parallel to polylines, per-corner orig radii or null

            for (int i = 0; i < go.ObjectCount; i++)
            {
                var objRef = go.Object(i);
                var curve = objRef.Curve();
                if (curve == null) continue;

                Polyline poly;

                // Native polylines need at least three points. Other curves go through the
                // restore-or-approximate path, and those still under three points are skipped
                // without a message.
                if (curve.TryGetPolyline(out poly) && poly.Count >= 3)
                {
                    polylines.Add(poly);
                    objRefs.Add(objRef);
                    origSavedRadii.Add(null); // no stored radii for raw polyline
                }
                else
                {
                    List<double> savedRadii;
                    poly = CurveToApproximatePolyline(curve, doc.ModelAbsoluteTolerance, objRef.Object(), forceConvert, out savedRadii);
                    if (poly != null && poly.Count >= 3)
                    {
                        polylines.Add(poly);
                        objRefs.Add(objRef);
                        origSavedRadii.Add(savedRadii);
                    }
                }
            }

            if (polylines.Count == 0) { RhinoApp.WriteLine("No valid polylines selected."); return Rhino.Commands.Result.Failure; }

            double snapCoarse = UnitHelper.GetCoarseSnapIncrement(doc);
            double snapFine = UnitHelper.GetFineSnapIncrement(doc);

            // Build flat corner list and parallel polyIndex list
            var allCorners = new List<CornerState>();
            // cornerPolyIdx[i] names the polyline that owns allCorners[i]. Corners stay grouped
            // per polyline and in order, which the restore step and every regrouping below rely
            // on.
            var cornerPolyIdx = new List<int>();
            for (int p = 0; p < polylines.Count; p++)
            {
                var corners = FilletGeometry.BuildCorners(polylines[p]);
                foreach (var c in corners)
                {
                    allCorners.Add(c);
                    cornerPolyIdx.Add(p);
                }
            }

            // Restore saved radii
            int saveOffset = 0;
            // Restores radii by position: saveOffset is where polyline p's corners begin in
            // allCorners, so with 4 and 5 corners the second polyline starts at 4. This relies on
            // BuildCorners returning the same count and order for a given polyline on every call.
            // Only min(corners, saved) entries are copied.
            for (int p = 0; p < polylines.Count; p++)
            {
                var saved = origSavedRadii[p];
                if (saved != null)
                {
                    var corners = FilletGeometry.BuildCorners(polylines[p]);
                    // corners from this poly are at allCorners[saveOffset .. saveOffset+count]
                    for (int j = 0; j < corners.Count && j < saved.Count; j++)
                        allCorners[saveOffset + j].Radius = saved[j];
                }
                saveOffset += FilletGeometry.BuildCorners(polylines[p]).Count;
            }

            // ActiveHandle -1 means no handle is active; SelectedHandles holds indices into
            // allCorners.
            var conduit = new FilletConduit
            {
                Polylines = polylines,
                Corners = allCorners,
                CornerPolylineIndex = cornerPolyIdx,
                ActiveHandle = -1
            };
            // Enabled before the first preview is built so that restored radii show on the first
            // redraw.
            conduit.Enabled = true;

            // Build initial preview
            RebuildAllPreviews(conduit, polylines, allCorners, cornerPolyIdx);
            doc.Views.Redraw();

            var mcb = new FilletMouseCallback(conduit, polylines, cornerPolyIdx, snapCoarse, snapFine);
            mcb.Enabled = true;

            RhinoApp.WriteLine("Drag a handle to set radius. Shift = coarse snap, Ctrl = fine snap. A = select all, R = reset. Enter = confirm, Esc = cancel.");

            bool confirm = false;
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("Drag handle, type radius, A = select all, R = reset, Enter = confirm");
                gp.AcceptNothing(true);
                gp.AcceptString(true);
                gp.AcceptNumber(true, true);

                GetResult res = gp.Get();

                // Enter confirms and Esc cancels. Any other string is ignored, and a picked point
                // only starts another pass.
                if (res == GetResult.Nothing) { confirm = true; break; }

                if (res == GetResult.Cancel) { break; }

                if (res == GetResult.String)
                {
                    string input = gp.StringResult().Trim().ToLower();

                    // A replaces the selection with every eligible corner index, so ineligible
                    // corners are never selected this way.
                    if (input == "a")
                    {
                        // Select all eligible
                        conduit.SelectedHandles.Clear();
                        for (int i = 0; i < allCorners.Count; i++)
                            if (allCorners[i].IsEligible)
                                conduit.SelectedHandles.Add(i);
                        doc.Views.Redraw();
                    }
                    else if (input == "r")
                    {
                        // Reset all radii
                        foreach (var c in allCorners) c.Radius = 0;
                        // R sets every radius to zero, including radii restored from a previous
                        // run, and rebuilds the previews; the selection is kept.
                        RebuildAllPreviews(conduit, polylines, allCorners, cornerPolyIdx);
                        doc.Views.Redraw();
                        RhinoApp.WriteLine("Reset to original.");
                    }
                    continue;
                }

                if (res == GetResult.Number)
                {
                    double radius = gp.Number();
                    // A typed radius goes to each selected corner, clamped per corner to
                    // 0..MaxRadius: typing 5 gives 3 on a corner whose MaxRadius is 3, and a
                    // negative entry gives 0. The console message reports the typed value, not the
                    // clamped ones.
                    if (conduit.SelectedHandles.Count > 0)
                    {
                        foreach (int idx in conduit.SelectedHandles)
                        {
                            var c = allCorners[idx];
                            c.Radius = Math.Max(0, Math.Min(radius, c.MaxRadius));
                        }
                        RebuildAllPreviews(conduit, polylines, allCorners, cornerPolyIdx);
                        doc.Views.Redraw();
                        RhinoApp.WriteLine(string.Format("Radius set to {0:F2} on {1} handle(s).", radius, conduit.SelectedHandles.Count));
                    }
                    else
                    {
                        RhinoApp.WriteLine("No handles selected — click a handle or press A first.");
                    }
                    continue;
                }
            }

            mcb.Enabled = false;
            conduit.Enabled = false;

            if (confirm)
            {
                int addedCount = 0;
                // Corners are regrouped by owner index as in RebuildAllPreviews. A polyline whose
                // BuildFilletedCurve returns null adds nothing and is not counted.
                for (int p = 0; p < polylines.Count; p++)
                {
                    // Collect CornerStates that belong to polyline p
                    var polyCorners = new List<CornerState>();
                    for (int i = 0; i < allCorners.Count; i++)
                        if (cornerPolyIdx[i] == p) polyCorners.Add(allCorners[i]);

                    var filletCurve = FilletGeometry.BuildFilletedCurve(polylines[p], polyCorners);
                    if (filletCurve != null)
                    {
                        var attrs = objRefs[p].Object()?.Attributes.Duplicate();
                        // The new object is looked up by id so its user dictionary can be edited;
                        // CommitChanges saves those edits.
                        Guid newId = doc.Objects.AddCurve(filletCurve, attrs);
                        var newObj = doc.Objects.FindId(newId);
                        if (newObj != null)
                        {
                            var userDict = newObj.Attributes.UserDictionary;
                            var poly = polylines[p];
                            // Stores what CurveToApproximatePolyline reads back: the point count
                            // as a double, each original vertex, and one radius per corner, all
                            // keyed by index.
                            userDict.Set("PolylineFilletPointCount", (double)poly.Count);
                            for (int i = 0; i < poly.Count; i++)
                                userDict.Set("PolylineFilletPt" + i, poly[i]);
                            for (int j = 0; j < polyCorners.Count; j++)
                                userDict.Set("PolylineFilletRadius" + j, polyCorners[j].Radius);
                            newObj.CommitChanges();
                        }
                        addedCount++;
                    }
                }
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format("{0} filleted curve(s) added.", addedCount));
                return Rhino.Commands.Result.Success;
            }

            RhinoApp.WriteLine("PolylineFillet cancelled.");
            doc.Views.Redraw();
            return Rhino.Commands.Result.Cancel;
        }

        /// <summary>
        /// Rebuilds every preview curve from the current radii. Polylines whose build returns null
        /// are left out, so in that case PreviewCurves indices no longer line up with polyline
        /// indices.
        /// </summary>
        private static void RebuildAllPreviews(FilletConduit conduit, List<Polyline> polylines, List<CornerState> allCorners, List<int> cornerPolyIdx)
        {
            // Build one preview curve per fillet-edited polyline
            var previewCurves = new List<Curve>();
            for (int p = 0; p < polylines.Count; p++)
            {
                var polyCorners = new List<CornerState>();
                for (int i = 0; i < allCorners.Count; i++)
                    if (cornerPolyIdx[i] == p) polyCorners.Add(allCorners[i]);

                var c = FilletGeometry.BuildFilletedCurve(polylines[p], polyCorners);
                if (c != null) previewCurves.Add(c);
            }

            // Each result is drawn as its own curve: separate or closed polylines cannot be
            // appended into one PolyCurve.
            conduit.PreviewCurves = previewCurves;
        }

        /// <summary>
        /// Returns the polyline to fillet for a curve that is not already a polyline of three or
        /// more points. A curve whose user dictionary holds a PolylineFilletPointCount of at least
        /// three, plus every PolylineFilletPt key, gets its stored vertices back, and also its
        /// stored radii unless useOriginal is set. One radius is read per stored point, and a
        /// missing radius key reads as 0. Otherwise it tries the curve's own polyline, then the
        /// segment joints of a PolyCurve, then ToPolyline with an angle tolerance of 0.1.
        /// </summary>
        private static Polyline CurveToApproximatePolyline(Curve curve, double tolerance, RhinoObject rhinoObj, bool useOriginal, out List<double> savedRadii)
        {
            savedRadii = null;

            // If this object was previously filleted, restore original vertices from UserDictionary
            if (rhinoObj != null)
            {
                var userDict = rhinoObj.Attributes.UserDictionary;
                if (userDict.ContainsKey("PolylineFilletPointCount"))
                {
                    int ptCount = (int)userDict.GetDouble("PolylineFilletPointCount", 0);
                    if (ptCount >= 3)
                    {
                        var restoredPts = new List<Point3d>();
                        // A missing point stops the restore, and the curve falls back to its own
                        // geometry.
                        bool allFound = true;
                        for (int i = 0; i < ptCount; i++)
                        {
                            Point3d pt;
                            if (userDict.TryGetPoint3d("PolylineFilletPt" + i, out pt))
                                restoredPts.Add(pt);
                            else { allFound = false; break; }
                        }
                        if (allFound && restoredPts.Count >= 3)
                        {
                            if (!useOriginal)
                            {
                                savedRadii = new List<double>();
                                for (int i = 0; i < ptCount; i++)
                                    savedRadii.Add(userDict.GetDouble("PolylineFilletRadius" + i, 0));
                            }
                            return new Polyline(restoredPts);
                        }
                    }
                }
            }

            Polyline poly;
            if (curve.TryGetPolyline(out poly) && poly.Count >= 3)
            {
                return poly;
            }

            // Try extracting polyline from PolyCurve (e.g. line+arc+line combos)
            var pts = new List<Point3d>();
            var pc = curve as PolyCurve;
            if (pc != null)
            {
                for (int i = 0; i < pc.SegmentCount; i++)
                {
                    var seg = pc.SegmentCurve(i);
                    // Only segment joints are kept: the start of the first segment plus the end of
                    // each segment. An arc between two lines therefore becomes its chord, and
                    // three segments give four points.
                    if (pts.Count == 0)
                        pts.Add(seg.PointAtStart);
                    pts.Add(seg.PointAtEnd);
                }
            }
            else
            {
                // Try ToPolyline conversion as fallback
                var polyCurve = curve.ToPolyline(tolerance, 0.1, 0, 0);
                // This branch returns without the three-point check; the caller rejects null or
                // short results.
                if (polyCurve == null)
                {
                    return null;
                }
                Polyline pl;
                polyCurve.TryGetPolyline(out pl);
                return pl;
            }

            // A single-segment PolyCurve yields only two points and gives null.
            if (pts.Count < 3) return null;
            return new Polyline(pts);
        }
    }
}
