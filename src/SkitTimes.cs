using System;
using System.Drawing;

namespace CopyCourier {
  /// <summary>
  /// The skit clock. Every number matches what Scene draws: a sort item rides the belt 0.62 s, is
  /// caught in 0.06 and tossed in 0.26; a thrown box is wound up for 0.24 and flies 0.48.
  /// </summary>
  public static class SkitTimes {
    public const double LandT = 0.72;
    /// <summary>
    /// The crew waves this long after the last thing lands or the last move ends; a truck stage
    /// then stands as long again, with its crew standing where the last move left it.
    /// </summary>
    public const double Wave = 0.7;
    /// <summary>
    /// A landed box stays while the crew waves, fading over its last 0.18 s.
    /// </summary>
    public const double BoxGone = LandT + Wave;
    public const double PopIn = 0.16;          // the first move starts when the stage is in
    public const double PopOut = 0.22;         // the window in which Courier revives a skit

    /// <summary>
    /// A climb ends inside at 0.62, a descent lands at 0.42 and stands at 0.54, a hop lands at 0.28.
    /// </summary>
    public static double MoveTime(TruckMoveKind kind) {
      return kind == TruckMoveKind.Climb ? 0.62 : kind == TruckMoveKind.Descend ? 0.54 : 0.28;
    }

    public static double Landing(SkitKind kind, double itemTime) {
      return itemTime + (kind == SkitKind.Sort ? 0.62 + 0.06 + 0.26 : LandT);
    }

    public static double End(Skit k) {
      if (k.Kind == SkitKind.Truck) return k.Moves[k.Moves.Count - 1].EndsAt + 2 * Wave;
      return Landing(k.Kind, k.Items[k.Items.Count - 1]) + Wave;
    }

    /// <summary>
    /// App asks for a sort's caret 220 ms late (Ctrl+F opens a find box first), so a sort waits
    /// that much longer than a delivery.
    /// </summary>
    public static double AimTimeout(SkitKind kind) {
      return kind == SkitKind.Sort ? 0.22 + Courier.AimTimeout : Courier.AimTimeout;
    }

    public static float Pop(double rel, double end) {
      return (float)Math.Min(Ease.OutCubic(rel / PopIn), 1 - Ease.InQuad((rel - (end - PopOut)) / PopOut));
    }

    // A key in the last PopOut seconds regrows the stage from the size it had then.
    public static float Pop(Skit k, double rel) {
      float p = Pop(rel, k.End);
      if (k.ReviveAt >= 0 && rel >= k.ReviveAt)
        p = Math.Min(p, k.ReviveFrom + (1 - k.ReviveFrom) * (float)Ease.OutCubic((rel - k.ReviveAt) / PopIn));
      return p;
    }
  }

  public static class SkitLayout {
    /// <summary>
    /// Each stage in art units around its ground point, unmirrored, in SkitKind order. Sort: the
    /// belt sprite's left edge to the last bin's right, up to the toss peak (58) plus half a parcel.
    /// Truck: the van sprite, which also holds the crew at TruckArt.Ground. Throw: the crew with
    /// the held box, out to the farthest landing (140 + 14 jitter + 6 slide + half a box), up to
    /// the arc's peak (44 over the flight's middle, -28.5) plus half a box.
    /// </summary>
    static readonly RectangleF[] Stages = {
      RectangleF.FromLTRB(TruckArt.BeltLeft - 3, -58 - Look.ShapeSize(Shape.Box).Height * Scene.SortParcel / 2,
                          TruckArt.BinX[2] + TruckArt.BinW / 2 + 1, 1),
      RectangleF.FromLTRB(TruckArt.BeltLeft, -70, 50, 2),
      RectangleF.FromLTRB(-16, -84, 160 + Look.ShapeSize(Shape.Box).Width * Scene.ThrowBox / 2, 2),
    };

    /// <summary>
    /// Where the crew stands on each stage; that is the point put at the caret.
    /// </summary>
    static readonly float[] Spots = { Scene.SortCrewX, TruckArt.Ground.X, 0 };

    /// <summary>
    /// A field is used only when it holds the caret, give or take a few pixels (a caret after the
    /// last letter may sit on the border).
    /// </summary>
    public static bool UsableField(RectangleF field, PointF anchor, float scale) {
      var near = field;
      near.Inflate(4 * scale, 4 * scale);
      return field.Width > 0 && field.Height > 0 && near.Contains(anchor);
    }

    /// <summary>
    /// The stage stands on the caret's line with its crew at the caret and plays rightwards. It is
    /// mirrored when it would pass the right edge of the field (or of the work area without one),
    /// goes below the line when there is no room above, and is kept inside the work area.
    /// </summary>
    public static SkitPlace Place(SkitKind kind, PointF anchor, float lineHeight, RectangleF field, float scale, RectangleF workArea) {
      var a = Stages[(int)kind];
      float spot = Spots[(int)kind] * scale;
      float edge = field.IsEmpty ? workArea.Right : Math.Min(field.Right, workArea.Right);
      var p = new SkitPlace();
      p.Mirror = anchor.X - spot + a.Right * scale > edge;
      float x = p.Mirror ? anchor.X + spot : anchor.X - spot;
      float left = p.Mirror ? x - a.Right * scale : x + a.Left * scale;
      // The anchor is the caret's middle, so the line's top is half a line above it.
      float ground = anchor.Y - lineHeight / 2;
      p.Below = ground + a.Top * scale < workArea.Top;
      if (p.Below) ground = anchor.Y + lineHeight / 2 - a.Top * scale;
      float w = a.Width * scale, dx = 0;
      if (left + w > workArea.Right) dx = workArea.Right - (left + w);
      if (left + dx < workArea.Left) dx = workArea.Left - left;
      p.Origin = new PointF(x + dx, ground);
      p.Box = new RectangleF(left + dx, ground + a.Top * scale, w, a.Height * scale);
      return p;
    }
  }
}
