/*
 * Runs a hover-driven measuring command. While the point prompt is active, each dynamic draw
 * clears the conduit and labels what lies under the cursor. A curve or a brep or extrusion edge
 * within 20 pixels of the cursor wins. For a curve it shows radius and length for arcs, radius for
 * circles and length otherwise; with Ctrl held, a polyline shows the length of one segment.
 * Failing that, a ray through the cursor is cast against per-face render meshes, and the nearest
 * face hit gets its outline and area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
  public class Inspect : WidgetBase
  {
    /// <summary>
    /// One degree in radians, the angle tolerance for treating a curve as an arc or circle.
    /// </summary>
    private const double ArcAngleTolerance = Math.PI / 180.0;

    private bool _ctrlHeld;

    public override string EnglishName => "Inspect";

    protected override Result RunWidget(RhinoDoc doc, RunMode mode)
    {
      // Meshes from an earlier run may belong to objects moved or edited since.
      _meshCache.Clear();
      var gp = new GetPoint();
      gp.SetCommandPrompt("Hover over geometry to inspect. Hold Ctrl for individual segments. Press Esc to exit.");
      gp.AcceptNothing(true);
      gp.DynamicDraw += (sender, e) => OnDynamicDraw(e, doc);

      GetResult res;
      // Other results, such as an option, prompt again; a click ends with Success, while Esc or
      // Enter ends with Cancel.
      do
      {
        res = gp.Get();

        if (res == GetResult.Cancel || res == GetResult.Nothing)
          return Result.Cancel;
      }
      while (res != GetResult.Point);

      return Result.Success;
    }

    private bool IsCtrlHeld()
    {
      // Reads the live keyboard state through Windows Forms at draw time.
      return (Control.ModifierKeys & Keys.Control) != 0;
    }

    private void OnDynamicDraw(GetPointDrawEventArgs e, RhinoDoc doc)
    {
      // Each draw starts empty, so only the current hover result is shown.
      Conduit.ClearDrawables();
      _ctrlHeld = IsCtrlHeld();

      var mousePoint = e.CurrentPoint;
      var vp = doc.Views.ActiveView.ActiveViewport;
      // Converts the cursor to client coordinates and back to get the view line through it, used
      // below as the pick ray for faces.
      var screenPt = vp.WorldToClient(mousePoint);
      var line = vp.ClientToWorld(new Point2d(screenPt.X, screenPt.Y));
      var ray = new Ray3d(line.From, line.Direction);

      RhinoObject nearestCurveObj = null;
      double nearestCurveDist = double.MaxValue;
      foreach (var obj in doc.Objects)
      {
        if (obj.Geometry == null) continue;
        var curve = obj.Geometry as Curve;
        if (curve != null)
        {
          // The closest point is found in world space but ranked by pixel distance on screen.
          curve.ClosestPoint(mousePoint, out double t);
          var ptScreen = vp.WorldToClient(curve.PointAt(t));
          double screenDist = ptScreen.DistanceTo(screenPt);
          if (screenDist < nearestCurveDist)
          {
            nearestCurveDist = screenDist;
            nearestCurveObj = obj;
          }
        }
        else
        {
          // Edges of breps and extrusions share the same ranking as curves; a winning edge records
          // its whole object.
          var brep = AsBrep(obj.Geometry);
          if (brep != null)
          {
            foreach (var edge in brep.Edges)
            {
              edge.ClosestPoint(mousePoint, out double t);
              var ptScreen = vp.WorldToClient(edge.PointAt(t));
              double screenDist = ptScreen.DistanceTo(screenPt);
              if (screenDist < nearestCurveDist)
              {
                nearestCurveDist = screenDist;
                nearestCurveObj = obj;
              }
            }
          }
        }
      }

      // Within 20 pixels a curve or edge takes precedence and face picking is skipped.
      double edgeSnapThreshold = 20.0;
      if (nearestCurveObj != null && nearestCurveDist <= edgeSnapThreshold)
      {
        var curve = nearestCurveObj.Geometry as Curve;
        if (curve != null)
        {
          Polyline pl;
          // Ctrl only changes the display for curves that convert to a polyline; other curves fall
          // through to InspectCurve.
          if (_ctrlHeld && curve.IsPolyline() && curve.TryGetPolyline(out pl))
            InspectPolylineSegment(pl.ToPolylineCurve(), mousePoint);
          else
            InspectCurve(curve, mousePoint);
        }
        else
        {
          var brep = AsBrep(nearestCurveObj.Geometry);
          if (brep != null) InspectEdge(brep, mousePoint);
        }
        doc.Views.Redraw();
        return;
      }

      RhinoObject nearestSrf = null;
      Brep nearestSrfBrep = null;
      int nearestFaceIdx = -1;
      double nearestT = double.MaxValue;

      foreach (var obj in doc.Objects)
      {
        if (obj.Geometry == null) continue;
        var brep = AsBrep(obj.Geometry);
        if (brep == null) continue;
        var meshes = GetFaceMeshes(obj.Id, brep);
        if (meshes == null) continue;
        // The mesh index is passed on as the face index, and InspectFace rejects indexes out of
        // range.
        for (int fi = 0; fi < meshes.Length; fi++)
        {
          if (meshes[fi] == null) continue;
          // MeshRay returns a negative parameter on a miss; the smallest non-negative parameter is
          // the face nearest along the ray.
          double t = Rhino.Geometry.Intersect.Intersection.MeshRay(meshes[fi], ray, out _);
          if (t >= 0 && t < nearestT) { nearestT = t; nearestSrf = obj; nearestSrfBrep = brep; nearestFaceIdx = fi; }
        }
      }

      if (nearestSrf != null && nearestFaceIdx >= 0)
      {
        InspectFace(doc, nearestSrfBrep, nearestFaceIdx, ray.PointAt(nearestT));
        doc.Views.Redraw();
      }
    }

    private static Brep AsBrep(GeometryBase geo)
    {
      if (geo is Brep b) return b;
      // Extrusions are converted to a new brep on every call.
      if (geo is Extrusion ext) return ext.ToBrep();
      return null;
    }

    /// <summary>
    /// Render meshes are built once per object id for speed, and kept for the current run only.
    /// </summary>
    private readonly Dictionary<System.Guid, Mesh[]> _meshCache = new Dictionary<System.Guid, Mesh[]>();

    private Mesh[] GetFaceMeshes(System.Guid id, Brep brep)
    {
      // A cached null array, from failed meshing, is returned as is, and the caller skips that
      // object.
      if (_meshCache.TryGetValue(id, out var m)) return m;
      var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
      _meshCache[id] = meshes;
      return meshes;
    }

    private void Label(string text, Point3d at)
    {
      Conduit.AddLabel(text, at, InsightDrawColors.Accent);
    }

    private void InspectPolylineSegment(PolylineCurve polyline, Point3d mousePoint)
    {
      Conduit.AddCurve(polyline, InsightDrawColors.Dim, 1);

      int bestSeg = -1;
      double bestDist = double.MaxValue;
      for (int i = 0; i < polyline.PointCount - 1; i++)
      {
        var seg = new Line(polyline.Point(i), polyline.Point(i + 1));
        // Clamping t to 0..1 measures the distance to the finite segment rather than to its
        // infinite line.
        double t = seg.ClosestParameter(mousePoint);
        t = Math.Max(0, Math.Min(1, t));
        double d = seg.PointAt(t).DistanceTo(mousePoint);
        if (d < bestDist) { bestDist = d; bestSeg = i; }
      }

      // bestSeg stays -1 only for a polyline with fewer than two points.
      if (bestSeg < 0) return;

      var p0 = polyline.Point(bestSeg);
      var p1 = polyline.Point(bestSeg + 1);
      Conduit.AddCurve(new LineCurve(p0, p1), InsightDrawColors.Accent, 3);

      var mid = new Point3d((p0.X + p1.X) * 0.5, (p0.Y + p1.Y) * 0.5, (p0.Z + p1.Z) * 0.5);
      Label($"{p0.DistanceTo(p1):F2}", mid);
    }

    private void InspectCurve(Curve curve, Point3d mousePoint)
    {
      Conduit.AddCurve(curve, InsightDrawColors.Accent, 2);

      curve.ClosestPoint(mousePoint, out double t);
      var pos = curve.PointAt(t);

      // Arc is tried before circle; the label goes at the curve point nearest the cursor, and the
      // centre is marked.
      if (curve.TryGetArc(out Arc arc, ArcAngleTolerance))
      {
        Label($"R {arc.Radius:F2}   L {arc.Length:F2}", pos);
        Conduit.AddPoint(arc.Center, InsightDrawColors.Accent, 6);
      }
      else if (curve.TryGetCircle(out Circle circle, ArcAngleTolerance))
      {
        Label($"R {circle.Radius:F2}", pos);
        Conduit.AddPoint(circle.Center, InsightDrawColors.Accent, 6);
      }
      else
      {
        Label($"{curve.GetLength():F2}", pos);
      }
    }

    private void InspectEdge(Brep brep, Point3d mousePoint)
    {
      BrepEdge nearestEdge = null;
      double nearestDist = double.MaxValue;
      // The edge is chosen again by world-space distance to the cursor point, not by the screen
      // distance that picked the object, so the two can differ.
      foreach (BrepEdge edge in brep.Edges)
      {
        edge.ClosestPoint(mousePoint, out double t);
        var pt = edge.PointAt(t);
        double d = pt.DistanceTo(mousePoint);
        if (d < nearestDist) { nearestDist = d; nearestEdge = edge; }
      }

      if (nearestEdge == null) return;

      Conduit.AddCurve(nearestEdge, InsightDrawColors.Accent, 2);
      nearestEdge.ClosestPoint(mousePoint, out double tParam);
      var edgePt = nearestEdge.PointAt(tParam);

      if (nearestEdge.TryGetArc(out Arc arc, ArcAngleTolerance))
        Label($"R {arc.Radius:F2}   L {arc.Length:F2}", edgePt);
      else
        Label($"{nearestEdge.GetLength():F2}", edgePt);
    }

    private void InspectFace(RhinoDoc doc, Brep brep, int faceIndex, Point3d hitPoint)
    {
      if (faceIndex < 0 || faceIndex >= brep.Faces.Count) return;
      var face = brep.Faces[faceIndex];

      // Every loop of the face, outer and inner, is outlined.
      foreach (var loop in face.Loops)
      {
        var loopCrv = loop.To3dCurve();
        if (loopCrv != null)
          Conduit.AddCurve(loopCrv, InsightDrawColors.Accent, 2);
      }

      // Duplicating only this face limits the area to it rather than the whole brep; if the copy
      // or the area computation fails, only the outline is shown.
      var faceBrep = face.DuplicateFace(false);
      if (faceBrep == null) return;

      var mp = AreaMassProperties.Compute(faceBrep);
      if (mp == null) return;

      Label(UnitHelper.FormatArea(doc, mp.Area), hitPoint);
    }
  }
}
