/*
 * Lets the user drag fillet radius handles at polyline corners, writing the new radius into the
 * FilletConduit's shared corner list. The constructor caches, for each corner, its edge bisector,
 * tan of half the corner angle and the plane of its two edges. A left press on a handle fixes the
 * selection and the start radius. Each move turns the cursor's offset along the bisector into one
 * radius, caps it so neighbouring fillets still fit, and applies it to every selected corner. The
 * release ends the drag and raises DragCompleted.
 */
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
  public class FilletMouseCallback : MouseCallback
  {
    private readonly FilletConduit _conduit;
    private readonly List<Polyline> _polylines;
    private readonly List<int> _cornerPolyIdx;
    private readonly double _snapCoarse;
    private readonly double _snapFine;

    private bool _isDragging;
    private int _dragHandle = -1;
    private double _startRadius;
    /// <summary>
    /// These arrays are indexed like the conduit's Corners; entries stay zero for ineligible
    /// corners and for corners without two neighbours.
    /// </summary>
    private Vector3d[] _bisectors = Array.Empty<Vector3d>();
    private double[] _tanHalfAngles = Array.Empty<double>();
    private Vector3d[] _planeNormals = Array.Empty<Vector3d>();

    public event Action DragCompleted;

    public FilletMouseCallback(
      FilletConduit conduit,
      List<Polyline> polylines,
      List<int> cornerPolyIdx,
      double snapCoarse,
      double snapFine)
    {
      _conduit = conduit;
      _polylines = polylines;
      _cornerPolyIdx = cornerPolyIdx;
      _snapCoarse = snapCoarse;
      _snapFine = snapFine;

      PrecomputeCornerData();
    }

    private void PrecomputeCornerData()
    {
      var corners = _conduit.Corners;
      _bisectors = new Vector3d[corners.Count];
      _tanHalfAngles = new double[corners.Count];
      _planeNormals = new Vector3d[corners.Count];

      for (int i = 0; i < corners.Count; i++)
      {
        if (!corners[i].IsEligible) continue;

        var poly = _polylines[_cornerPolyIdx[i]];
        bool closed = poly.IsClosed;
        // A closed polyline repeats its first point at the end, so only Count - 1 distinct
        // vertices take part in the wrap-around.
        int ptCount = closed ? poly.Count - 1 : poly.Count;
        int vi = FindVertexIndex(poly, corners[i].Position);
        if (vi < 0) continue;

        // Example: a closed square stored as 5 points gives ptCount 4, so vertex 0 has neighbours
        // 3 and 1; on an open polyline the end vertices get -1 or Count and are skipped.
        int pi = closed ? (vi - 1 + ptCount) % ptCount : vi - 1;
        int ni = closed ? (vi + 1) % ptCount : vi + 1;
        if (pi < 0 || ni >= poly.Count) continue;

        var toP = poly[pi] - corners[i].Position;
        toP.Unitize();
        var toN = poly[ni] - corners[i].Position;
        toN.Unitize();

        var bisector = toP + toN;
        // Opposite edge directions sum to zero and cannot be unitized, so the previous-edge
        // direction stands in.
        if (!bisector.Unitize()) bisector = toP;
        _bisectors[i] = bisector;

        // Clamping keeps rounding from pushing the dot product outside Acos's domain, which would
        // give NaN.
        double cosA = Math.Max(-1.0, Math.Min(1.0, toP * toN));
        // For a right angle, tan(45°) = 1, so a drag of 3 units along the bisector adds 3 to the
        // radius.
        _tanHalfAngles[i] = Math.Tan(Math.Acos(cosA) / 2.0);
        // The plane of the corner's two edges, in which the drag is measured; a straight-through
        // vertex has none, so its drag is measured horizontally.
        var planeNormal = Vector3d.CrossProduct(toP, toN);
        _planeNormals[i] = planeNormal.Unitize() ? planeNormal : Vector3d.ZAxis;
      }
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
      if (e.MouseButton != MouseButton.Left) return;

      var vp = e.View?.ActiveViewport;
      if (vp == null) return;

      var clientPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);
      int hit = _conduit.HitTest(clientPt, vp, 14.0);

      if (hit >= 0)
      {
        if (e.CtrlKeyDown)
        {
          if (_conduit.SelectedHandles.Contains(hit))
            _conduit.SelectedHandles.Remove(hit);
          else
            _conduit.SelectedHandles.Add(hit);

          Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
          e.Cancel = true;
          return;
        }

        // Pressing an already selected handle keeps a multi-selection, so the drag changes all
        // selected corners; pressing any other handle replaces the selection.
        if (!_conduit.SelectedHandles.Contains(hit))
        {
          _conduit.SelectedHandles.Clear();
          _conduit.SelectedHandles.Add(hit);
        }

        _isDragging = true;
        _dragHandle = hit;
        _conduit.ActiveHandle = hit;

        // The drag starts from the corner's current radius, so an existing fillet keeps its size
        // while the cursor stays on the handle.
        _startRadius = _conduit.Corners[hit].Radius;

        e.Cancel = true;
      }
      else
      {
        // A press on empty space clears the selection but leaves Cancel unset, so Rhino still
        // handles the click.
        _conduit.SelectedHandles.Clear();
        Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
      }
    }

    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
      if (!_isDragging || _dragHandle < 0) return;

      var vp = e.View?.ActiveViewport;
      if (vp == null) return;

      var ray = vp.ClientToWorld(e.ViewportPoint);
      // Projects the cursor ray to a point in the plane of the dragged corner.
      var rayPt = PolyOffsetMouseCallback.ClosestPointOnRayToPlane(ray, _conduit.Corners[_dragHandle].Position, _planeNormals[_dragHandle]);

      var toDrag = rayPt - _conduit.Corners[_dragHandle].Position;
      // One rule for the whole drag: motion along the bisector away from the corner adds to the
      // radius at the press, motion back past the corner takes from it, down to 0.
      double radius = Math.Max(0, _startRadius + (toDrag * _bisectors[_dragHandle]) * _tanHalfAngles[_dragHandle]);

      // Shift wins over Ctrl. Example: with a coarse step of 0.5, a radius of 1.37 becomes
      // Math.Round(2.74) * 0.5 = 1.5.
      double snap = 0;
      if (e.ShiftKeyDown) snap = _snapCoarse;
      else if (e.CtrlKeyDown) snap = _snapFine;
      if (snap > 0) radius = Math.Round(radius / snap) * snap;

      // Caps the radius so that a selected corner's setback plus its neighbour's setback stays
      // under 99.9% of the segment between them; the smallest cap over all selected corners wins.
      foreach (int idx in _conduit.SelectedHandles)
      {
        var poly = _polylines[_cornerPolyIdx[idx]];
        bool closed = poly.IsClosed;
        int ptCount = closed ? poly.Count - 1 : poly.Count;
        int vi = FindVertexIndex(poly, _conduit.Corners[idx].Position);
        if (vi < 0) continue;

        int[] neighbours = {
          closed ? (vi - 1 + ptCount) % ptCount : vi - 1,
          closed ? (vi + 1) % ptCount : vi + 1,
        };
        foreach (int ni in neighbours)
        {
          if (ni < 0 || ni >= poly.Count) continue;
          for (int j = 0; j < _conduit.Corners.Count; j++)
          {
            if (_cornerPolyIdx[j] != _cornerPolyIdx[idx]) continue;
            // Corner j sits on the neighbouring vertex of the same polyline; only the first match
            // is used.
            if (poly[ni].DistanceTo(_conduit.Corners[j].Position) > 1e-6) continue;
            double segLen = poly[vi].DistanceTo(poly[ni]);
            int first = _cornerPolyIdx.IndexOf(_cornerPolyIdx[idx]);
            double nbrSB = FilletGeometry.GetSetback(_conduit.Corners[j], poly, j - first, _conduit.Corners.GetRange(first, poly.Count), closed, ptCount);
            // Example: at a right angle (tan 1), a segment of 10 and a neighbour setback of 2 give
            // maxSB 7.99 and a radius cap of 7.99.
            double maxSB = segLen * 0.999 - nbrSB;
            if (maxSB > 0 && _tanHalfAngles[idx] > 1e-10)
              radius = Math.Min(radius, maxSB * _tanHalfAngles[idx]);
            break;
          }
        }
      }

      foreach (int idx in _conduit.SelectedHandles)
      {
        var c = _conduit.Corners[idx];
        // Each corner is also held to its own MaxRadius and to 0, so selected corners can end with
        // different radii.
        c.Radius = Math.Max(0, Math.Min(radius, c.MaxRadius));
      }

      RebuildPreview();
      Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
      e.Cancel = true;
    }

    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
      if (e.MouseButton != MouseButton.Left || !_isDragging) return;

      // The drag state is reset and the preview rebuilt before DragCompleted fires, so handlers
      // see the final radii and no active handle.
      _isDragging = false;
      _dragHandle = -1;
      _conduit.ActiveHandle = -1;

      RebuildPreview();
      DragCompleted?.Invoke();

      Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
      e.Cancel = true;
    }

    private void RebuildPreview()
    {
      // Builds one filleted curve per polyline from only its own corners; each result is drawn
      // as its own curve.
      var curves = new List<Curve>();
      for (int i = 0; i < _polylines.Count; i++)
      {
        var stateList = new List<CornerState>();
        for (int c = 0; c < _conduit.Corners.Count; c++)
          if (_cornerPolyIdx[c] == i) stateList.Add(_conduit.Corners[c]);

        var result = FilletGeometry.BuildFilletedCurve(_polylines[i], stateList);
        if (result != null) curves.Add(result);
      }

      // When no polyline yields a curve, the previous preview stays.
      if (curves.Count > 0) _conduit.PreviewCurves = curves;
    }

    private static int FindVertexIndex(Polyline poly, Point3d pt)
    {
      // Returns the nearest vertex, or -1 only for an empty polyline. Strict < keeps the lower
      // index on ties, so the seam of a closed polyline maps to 0 rather than Count - 1.
      int best = -1;
      double bestDist = double.MaxValue;
      for (int i = 0; i < poly.Count; i++)
      {
        double d = poly[i].DistanceTo(pt);
        if (d < bestDist) { bestDist = d; best = i; }
      }
      return best;
    }
  }
}
