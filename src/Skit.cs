using System.Collections.Generic;
using System.Drawing;

namespace CopyCourier {
  public struct TruckMove {
    public TruckMoveKind Kind;
    public double At;
    public bool FromInside;

    public double Duration { get { return SkitTimes.MoveTime(Kind); } }
    public double EndsAt { get { return At + Duration; } }
    /// <summary>
    /// Climb ends inside, Hop keeps the side it started on, and Descend ends outside.
    /// </summary>
    public bool EndsInside {
      get { return Kind == TruckMoveKind.Climb || (Kind == TruckMoveKind.Hop && FromInside); }
    }
  }

  public sealed class Skit {
    public int Tag;
    public SkitKind Kind;
    public double Started, Live;
    public PointF Anchor;
    public SkitPlace Place;
    public bool StartsInside;
    public int Pruned;
    public int Presses;                // keys that counted
    public bool TimedOut;
    public float LineHeight;
    public RectangleF Field;
    public int Asks;

    /// <summary>
    /// A skit that is still aiming stands at time zero.
    /// </summary>
    public double Rel(double now) { return Aiming ? 0 : now - Live; }
    public double End { get { return SkitTimes.End(this); } }

    // Which side the chain finally stands on, after all its moves.
    public bool FinallyInside { get { return Moves.Count == 0 ? StartsInside : Moves[Moves.Count - 1].EndsInside; } }

    public int MoveAt(double rel) {
      // Gives the move playing at rel, or -1 when none has started or the latest one to start has
      // finished.
      for (int i = Moves.Count - 1; i >= 0; i--) if (Moves[i].At <= rel) return rel < Moves[i].EndsAt ? i : -1;
      return -1;
    }

    public int Pending(double rel) { int n = 0; foreach (var m in Moves) if (m.At > rel) n++; return n; }

    // Which side this instant says the chain is on, through however many moves.
    public bool InsideAt(double rel) {
      // During a move the chain still counts as being on the side it started from.
      for (int i = Moves.Count - 1; i >= 0; i--) if (Moves[i].At <= rel) return rel < Moves[i].EndsAt ? Moves[i].FromInside : Moves[i].EndsInside;
      return StartsInside;
    }

    public int Unlanded(double rel) { int n = 0; foreach (var t in Items) if (SkitTimes.Landing(Kind, t) > rel) n++; return n; }

    public bool Aiming = true;
    public string Src = "none";
    public float Scale = 1;
    public readonly List<double> Items = new List<double>();
    public readonly List<TruckMove> Moves = new List<TruckMove>();

    /// <summary>
    /// A value of -1 means no revival is pending.
    /// </summary>
    public double ReviveAt = -1;
    public float ReviveFrom = 1;
  }
}
