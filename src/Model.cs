using System;
using System.Drawing;

namespace CopyCourier {
  /// <summary>
  /// One copy: what the clipboard held and how often it has been delivered.
  /// </summary>
  public sealed class Parcel {
    public int Id;
    public uint Seq;
    public ParcelKind Kind;
    public bool Big, Cut, Shot;
    public int Deliveries;
    // Where the copy was picked up, for parcels that went through pickup.
    public bool Picked;
    public PointF PickedAt;

    public bool Sealed { get { return Kind == ParcelKind.Sealed; } }
  }

  /// <summary>
  /// The parcel on its way from the copy point to the tray. The spring always exists and holds the
  /// current position.
  /// </summary>
  public sealed class Carry {
    public Parcel Parcel;
    public CarryState State;
    public double Since, PickedAt;
    public float Pop = 1f;
    public readonly Spring Spring = new Spring();
    // The parking walk runs from From to To.
    public PointF From, To;
    public int Typed;

    public PointF Pos { get { return Spring.Pos; } }
  }

  public sealed class Delivery {
    /// <summary>
    /// The first probe answer aims a delivery still in this phase; later answers retarget it.
    /// </summary>
    public const DeliveryPhase PhaseToCopyPoint = DeliveryPhase.Aiming;

    public int Id;
    public bool Demo;
    public ParcelKind Kind;
    public bool Big, Cut, Shot, Sealed, Password;
    public DeliveryStyle Style;
    public DeliveryPhase Phase;
    // How many times the parcel has been delivered, for repeats; 0 for a first delivery.
    public int Repeat;
    public int Today, Milestone;
    // -1 when this delivery brings no promotion.
    public int RankUp = -1;
    public double Started, Landed, Duration, AimedAt, FlightTime;
    public PointF From, Pos, Target, PickedFrom;
    public bool HasPickup;
    // The flight is a parabola from From with launch velocity V0 and gravity G.
    public PointF V0;
    public float G;
    public float Scale;
    public float Lift;
    public string Src;
    public bool LongDistance, IntoExplorer;
    public bool StampSounded, BellSounded;

    /// <summary>
    /// A milestone delivery gets the gold "오늘 N건!" stamp instead of StampText.
    /// </summary>
    public bool Gold { get { return Milestone > 0; } }

    public string StampText {
      get {
        if (Sealed) return "등기 배달";
        if (Repeat > 0) return "재배송 ×" + Repeat;
        if (Cut) return "이사 완료";
        if (LongDistance) return "장거리 배송";
        return "배달 완료";
      }
    }
  }

  /// <summary>
  /// What is left of a carried parcel after it was replaced (shot down) or recalled.
  /// </summary>
  public sealed class Effect {
    public EffectKind Kind;
    public ParcelKind Parcel;
    public bool Big, Cut, Shot;
    public PointF From;
    public float Scale;
    public double Started, Duration;

    /// <summary>
    /// A shot-down parcel is knocked up and to the left, then falls under gravity; Scene turns it
    /// and fades it out by Duration. Times before Started count as zero.
    /// </summary>
    public PointF At(double now) {
      float t = (float)Math.Max(0, now - Started);
      return new PointF(From.X - 260f * Scale * t, From.Y + (-340f * t + 900f * t * t) * Scale);
    }
  }

  public struct SoundCmd {
    public readonly Snd Sound;
    public readonly float Gain;

    public SoundCmd(Snd sound, float gain) { Sound = sound; Gain = gain; }
  }
}
