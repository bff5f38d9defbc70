/*
 * Declares two plain enumerations for sticker and sound choices.
 */
using System.Windows.Forms;

namespace CopyCourier {
public enum Sticker { None, Lines, Mountain, Camera, Question, Folder }

public enum Snd { Pickup, Snip, Shutter, Stamp, Tick, Doorbell }

}
