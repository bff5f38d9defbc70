/*
 * Declares the shared vocabulary of the program: enumerations for parcels, courier and delivery
 * states, crew poses, skits and timer modes, small value structs, virtual-key constants, and the
 * ICourierWorld interface for screen geometry. None of these types holds behaviour.
 */
using System.Drawing;

namespace CopyCourier {
public enum ParcelKind { None, Text, Rich, Image, Files, Mystery, Sealed }
public enum BitKind { Slip, Frame, Folder, Star, Peanut, Shred }
public enum ChordKind { None, Modifier, Paste, Copy, Cut, Screenshot, Typing, Sort, ClimbUp, ClimbDown, Throw }
public enum CourierState { Idle, PickUp,Following,Parking,Parked, Delivering, Delivered, Replace, Recalled }
public enum DeliveryPhase { Aiming, Flying, Show, Done }
public enum DeliveryStyle { Full, Repeat, Express }
public enum ClipEventType { Same, Empty, Dupe, New }
public enum EffectKind { Replace, Recall }
public enum Shape { Envelope, Box, BigBox, Crate, Registered }
public enum CrewPose { Stand, Wave, Reach, Toss, ClimbA, ClimbB, Crouch, Jump, WindUp, Release, WaveB }
public enum SkitKind { Sort, Truck, Throw }
public enum SkitResult { None, Dropped, Started, Changed }
public enum SkitAnswer { None, AskAgain, Changed }
public enum TruckMoveKind { Climb, Descend,Hop }
public enum PKind { Puff, Ring, Chunk, Bit, Dot }
public enum AutostartMark { None, Pending, Done }
/// <summary>
/// Each member carries an explicit integer, so casting a TimerMode to int yields 0, 15, 33 or 250
/// rather than its position.
/// </summary>
public enum TimerMode { Off=0, Fast=15, Cursor=33, Slow=250 }

/// <summary>
/// One keystroke as four public fields with no checks; a default instance is all zero and false.
/// </summary>
public struct RawKey { public int VKey, MakeCode; public bool E0,Break; }

public struct DeliveryNote { public int Today,Milestone,RankUp; }

/// <summary>
/// These members share names with CourierState but not numbers: PickUp is 0 here and 1 there, so
/// casting between the two enums does not match names.
/// </summary>
public enum CarryState { PickUp, Following, Parking, Parked }

public static class VK {
    /// <summary>
    /// Windows virtual-key codes: letter keys equal their uppercase ASCII values (C is 0x43, V is
    /// 0x56), and left and right Shift, Control and Menu have codes separate from the generic ones.
    /// </summary>
    public const int Back=0x08, Tab=0x09, Return=0x0D, Shift=0x10, Control=0x11,
        Menu=0x12, Capital=0x14, Escape=0x1B, Space=0x20, Snapshot=0x2C,
        Insert=0x2D, Delete=0x2E, Up=0x26, Down=0x28, C=0x43, F=0x46, S=0x53, V=0x56, X=0x58,
        LWin=0x5B, RWin=0x5C, NumLock=0x90, Scroll=0x91,
        LShift=0xA0, RShift=0xA1, LControl=0xA2, RControl=0xA3, LMenu=0xA4, RMenu=0xA5,
        Packet=0xE7;
}

public struct AimChoice { public PointF Point; public string Src; public float Height; public bool Text; public RectangleF Field; }

public struct SkitPlace { public PointF Origin; public bool Mirror; public bool Below; public RectangleF Box; }

/// <summary>
/// Screen geometry is asked for by point, so a caller needs only a PointF to get the scale, work
/// area or monitor around it.
/// </summary>
public interface ICourierWorld {
    PointF Cursor();
    PointF TrayPoint();
    float ScaleAt(PointF p);
    RectangleF WorkArea(PointF p);
    RectangleF MonitorAt(PointF p);
    bool SameMonitor(PointF a, PointF b);
}

}
