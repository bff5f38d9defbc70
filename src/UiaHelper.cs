/*
 * Reports on the focused UI element: its password flag and bounding box, and on request whether it
 * is editable and where its caret sits. Query hands a request to the worker loop in Run through
 * shared counters under one lock, then waits; Run calls Ask, which fills an Answer, and CaretOf
 * and Make turn text ranges into caret points. Only one request can be in flight, so a caller
 * arriving while another is pending gets null at once. Warm sends a box-only query to start the
 * first automation call early.
 */
using System;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Drawing;
using Rect=System.Windows.Rect;

namespace CopyCourier {
// UI Automation queries run on their own background MTA thread; callers wait for the answer with a timeout.

internal sealed class UiaHelper {
    readonly Thread thread;
    readonly object gate=new object();
    /// <summary>
    /// asked counts requests issued and answered holds the id of the last one finished; Run sleeps
    /// while they are equal, and Query waits until answered reaches its own id.
    /// </summary>
    int asked, answered;
    /// <summary>
    /// busy stays true from Query until Run finishes, even if the caller has timed out, so a slow
    /// query blocks new ones until it completes.
    /// </summary>
    bool busy, wantCaret;
    Answer answer;

    public UiaHelper() {
        thread=new Thread(Run);
        thread.IsBackground=true; thread.Name="uia";
        // The apartment must be set before Start; the platform refuses to change it on a running
        // thread.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>
    /// With caret false, Ask returns after the password flag and box, and the result is discarded.
    /// </summary>
    public void Warm() { Query(false,3000); }

    public Answer Query(bool caret, int timeoutMs) {
        lock(gate){
            if(busy) return null;
            busy=true; wantCaret=caret;
            int id=++asked;
            Monitor.PulseAll(gate);
            var end=DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Remaining time is recomputed on each wake because PulseAll can wake this waiter
            // early; with 3000 ms and a wake after 1200 ms, it waits about 1800 ms more.
            while(answered!=id){
                int left=(int)(end-DateTime.UtcNow).TotalMilliseconds;
                // Returning here leaves busy set; Run still stores the late answer and clears
                // busy, but this caller sees null.
                if(left<=0) return null;
                Monitor.Wait(gate,left);
            }
            return answer;
        }
    }

    void Run() {
        for(;;){
            int id; bool caret;
            lock(gate){
                while(asked==answered) Monitor.Wait(gate);
                // The id and flag are copied under the lock and the lock released before Ask, so a
                // waiting Query is not held up by the lock while automation runs.
                id=asked; caret=wantCaret;
            }
            Answer a=null;
            // Any automation exception becomes a null answer, so busy is still cleared and the
            // waiter woken; otherwise the worker thread would end and busy would stay true.
            try{ a=Ask(caret); }catch(Exception){ a=null; }
            lock(gate){
                answer=a; answered=id; busy=false;
                Monitor.PulseAll(gate);
            }
        }
    }

    static Answer Ask(bool wantCaret) {
        AutomationElement f=AutomationElement.FocusedElement;
        if(f==null) return null;
        var a=new Answer();
        a.IsPassword=f.Current.IsPassword;
        Rect r=f.Current.BoundingRectangle;
        bool hasBox=!r.IsEmpty && r.Width>0 && r.Height>0;
        // Left and Top are truncated while width and height are rounded: Left 10.7 and width 99.6
        // give 10 and 100.
        if(hasBox) a.Box=new Rectangle((int)r.Left,(int)r.Top,(int)Math.Round(r.Width),(int)Math.Round(r.Height));
        // Without a caret request, Editable stays false and Caret and Element stay null.
        if(!wantCaret) return a;
        a.Editable=IsEditable(f);

        object o;
        if(f.TryGetCurrentPattern(TextPattern.Pattern,out o)){
            var tp=(TextPattern)o;
            var sel=tp.GetSelection();
            // Only the last selection range is used; with no text pattern or no selection, Caret
            // stays null.
            if(sel!=null && sel.Length>0) a.Caret=CaretOf(sel[sel.Length-1]);
        }

        if(hasBox){
            // Fallback point sits min(24, width/2) in from the left edge at mid-height, height
            // capped at 40: a 300x60 box at (100,200) gives (124,230) and height 40.
            double h=Math.Min(r.Height,40);
            a.Element=new CaretInfo{ Point=new Point((int)(r.Left+Math.Min(24,r.Width/2)),(int)(r.Top+r.Height/2)),
                Height=(int)h, Source="element" };
        }
        return a;
    }

    public sealed class Answer {
        public bool IsPassword, Editable;
        public CaretInfo Caret, Element;
        public Rectangle Box;
    }

    /// <summary>
    /// Edit is always editable; Document, Pane, Custom, Group, ComboBox and Spinner count only when
    /// they expose a ValuePattern that is not read-only; every other type is not.
    /// </summary>
    static bool IsEditable(AutomationElement e) {
        ControlType ct=e.Current.ControlType;
        if(ct==ControlType.Edit) return true;
        if(ct!=ControlType.Document && ct!=ControlType.Pane && ct!=ControlType.Custom
            && ct!=ControlType.Group && ct!=ControlType.ComboBox && ct!=ControlType.Spinner) return false;
        object o;
        if(e.TryGetCurrentPattern(ValuePattern.Pattern,out o))
            return !((ValuePattern)o).Current.IsReadOnly;
        return false;
    }

    /// <summary>
    /// Tries the right edge of the range's last rectangle; if none has height, as for an empty
    /// range, it widens one character forward and takes the left edge, then one character back and
    /// takes the right edge; MoveEndpointByUnit returning 0 means no move was possible.
    /// </summary>
    static CaretInfo CaretOf(TextPatternRange range) {
        Rect[] rects=range.GetBoundingRectangles();
        if(rects!=null && rects.Length>0 && rects[rects.Length-1].Height>0){
            Rect r=rects[rects.Length-1];
            return Make(r.Right,r.Top,r.Height);
        }
        var after=range.Clone();
        if(after.MoveEndpointByUnit(TextPatternRangeEndpoint.End,TextUnit.Character,1)!=0){
            rects=after.GetBoundingRectangles();
            if(rects!=null && rects.Length>0 && rects[0].Height>0) return Make(rects[0].Left,rects[0].Top,rects[0].Height);
        }
        var before=range.Clone();
        if(before.MoveEndpointByUnit(TextPatternRangeEndpoint.Start,TextUnit.Character,-1)!=0){
            rects=before.GetBoundingRectangles();
            if(rects!=null && rects.Length>0 && rects[rects.Length-1].Height>0){
                Rect r=rects[rects.Length-1];
                return Make(r.Right,r.Top,r.Height);
            }
        }
        return null;
    }

    /// <summary>
    /// Coordinates round to even: x 50.4, top 100 and height 17 give point (50,108), since 108.5
    /// rounds to 108, and height 17.
    /// </summary>
    static CaretInfo Make(double x,double top,double height) {
        return new CaretInfo{ Point=new Point((int)Math.Round(x),(int)Math.Round(top+height/2)),
            Height=(int)Math.Round(height), Source="uia" };
    }
}

}
