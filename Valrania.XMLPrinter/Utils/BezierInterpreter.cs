/*
 * Samples a Bézier curve into points so it can be drawn as straight segments. GetLinePoints moves
 * the shared progress field in even steps from 0 to 1, and ComputePoint reads it while repeatedly
 * interpolating between neighbouring control points until one point remains.
 */
using System;
using System.Collections.Generic;

namespace Valrania.XMLPrinter.Utils {
  class BezierInterpreter {
    List<System.Drawing.Point> result;
    double progress, step;

    public BezierInterpreter(int resultPoints) {
      result = new List<System.Drawing.Point>();
      progress = 0;
      this.ResultPoints = resultPoints;
    }

    public int ResultPoints {
      get { return (int)(1 / step); }
      // Stores the parameter step between samples; e.g. 4 gives a step of 0.25.
      set { step = 1.0 / value; }
    }

    /// <param name="first">Erster Punkt, welcher von der letzten Kurve gespeichert wurde.</param>
    /// <param name="points">Punkte der Bezierkurve.</param>
    public System.Drawing.Point[] GetLinePoints(System.Nullable<System.Drawing.Point> first, System.Drawing.Point[] points) {
      result.Clear();
      List<System.Drawing.Point> controlPoints = new List<System.Drawing.Point>(points);
      if (first.HasValue)
        controlPoints.Insert(0, first.Value);
      // At least four control points are needed, counting the prepended first point; fewer give an
      // empty array.
      if (controlPoints.Count > 3) {
        progress = 0;
        // progress is clamped to exactly 1 so the last sample is the curve's end point; with
        // ResultPoints 4 the samples fall at 0, 0.25, 0.5, 0.75 and 1, giving five points.
        while (true) {
          result.Add(ComputePoint(controlPoints));
          if (progress == 1.0)
            break;
          progress += step;
          if (progress > 1)
            progress = 1;
        }
      }
      // The result list is reused between calls, so callers receive a copied array.
      return result.ToArray();
    }

    /// <summary>
    /// Each recursion level interpolates every adjacent pair and yields one point fewer, e.g. four
    /// control points become three, then two, then one; coordinates are truncated to integers at
    /// every level.
    /// </summary>
    private System.Drawing.Point ComputePoint(List<System.Drawing.Point> list) {
      bool firstPoint = true;
      System.Drawing.Point p1 = System.Drawing.Point.Empty;
      List<System.Drawing.Point> line = new List<System.Drawing.Point>();
      foreach (System.Drawing.Point p in list) {
        if (firstPoint)
          firstPoint = false;
        else
          line.Add(GetProgressPoint(p1, p));
        p1 = p;
      }

      if (line.Count > 0)
        return ComputePoint(line);
      return p1;
    }
    
    private System.Drawing.Point GetProgressPoint(System.Drawing.Point p1, System.Drawing.Point p2) {
      return new System.Drawing.Point(p1.X + (int)((p2.X - p1.X) * progress), p1.Y + (int)((p2.Y - p1.Y) * progress));
    }
  }
}
