/*
 * Reads each touchpad report in order and runs a small state machine over it. The first report
 * with contacts starts a run, and the first report with none ends it. In between, the phase
 * decides how the contacts are read. One finger can become a corner hold or an edge slide. Several
 * fingers that land close together in time become a swipe, tap, twist, pinch or drag, measured
 * against the centre, spread and positions recorded when the multi-finger gesture started. Stepper
 * splits continuous amounts into whole steps, keeping a separate remainder for each trigger.
 */
namespace PadPilot.Core;

public sealed record DragStarted : GestureEvent;
/// <summary>
/// Dx and Dy are the change in the fingers' centre since the previous DragMoved or re-anchor, in
/// the pad's millimetres.
/// </summary>
public sealed record DragMoved(double Dx, double Dy) : GestureEvent;
public sealed record DragEnded : GestureEvent;

/// <summary>
/// The tunable numbers.
/// </summary>
public sealed record Tuning
{
    /// <summary>Finger landing within this distance of a side of the pad counts as on that side.</summary>
    public double EdgeMm { get; init; } = 6;

    /// <summary>Corner regions are this big in each direction.</summary>
    public double CornerMm { get; init; } = 11;

    /// <summary>Corner gestures need to stay put this long before they fire, so flicks pass through.</summary>
    public int HoldMs { get; init; } = 450;

    /// <summary>Distance a multi-finger swipe must travel before it counts.</summary>
    public double SwipeMm { get; init; } = 14;

    /// <summary>
    /// When on, three fingers whose centre moves 1 mm or more start a drag and are never checked
    /// for a swipe. They can still make a three-finger tap if they lift before moving that far.
    /// </summary>
    public bool ThreeFingerDrag { get; init; } = true;

    /// <summary>A tap must land and lift within this time.</summary>
    public int TapMs { get; init; } = 260;

    /// <summary>…and not wander further than this.</summary>
    public double TapMoveMm { get; init; } = 3;

    /// <summary>Fingers of one gesture may land within this time of the first.</summary>
    public int GatherMs { get; init; } = 220;

    /// <summary>A corner hold fires only while the finger has moved no further than this.</summary>
    public double StillMm { get; init; } = 1.6;

    /// <summary>How far a finger should have slid along a strip before it counts as one.</summary>
    public double SlideStartMm { get; init; } = 2.5;

    /// <summary>How far four fingers must rotate about their centre before a twist counts.</summary>
    public double TwistStartDegrees { get; init; } = 16;

    /// <summary>Five-finger twist travels further before driving anything.</summary>
    public double Twist5Degrees { get; init; } = 32;

    /// <summary>Five-finger spread must shrink to this ratio, or grow to its inverse, before counting.</summary>
    public double PinchRatio { get; init; } = 0.7;
}

/// <summary>
/// Turns touchpad reports into gestures. One instance per device, fed every report from that device in order;
/// nothing here touches Windows, so it's all deterministic under test.
/// </summary>
/// <remarks>
/// Releases are read off the contact list (no contacts left ends the run).
/// </remarks>
public sealed class GestureRecognizer
{
    /// <summary>Pad size in millimetres.</summary>
    public double Width { get; set; } = 100;
    public double Height { get; set; } = 65;
    /// <summary>
    /// Read each time a threshold is checked, so a replaced Tuning takes effect in the middle of a
    /// gesture.
    /// </summary>
    public Tuning Tuning { get; set; } = new();

    /// <summary>Whether an id is bound at all; unbound ids are never returned.</summary>
    public Func<string, bool> IsBound { get; set; } = _ => true;

    /// <summary>
    /// Idle waits for contacts. One is a single finger not yet decided, and Edge is a running strip
    /// slide. Multi gathers and measures several fingers, and Twist and Drag are running continuous
    /// gestures. Done ignores the rest of the run until every finger lifts, except for a late
    /// gather.
    /// </summary>
    private enum Phase { Idle, One, Edge, Multi, Twist, Drag, Done }
    private Phase _phase = Phase.Idle;
    /// <summary>
    /// Time in ms of the run's first contact; the hold, gather and tap windows are all measured
    /// from it.
    /// </summary>
    private long _start;
    /// <summary>
    /// Set once any event has been returned in this run; after that, later fingers cannot regroup
    /// the run and no tap can fire.
    /// </summary>
    private bool _emitted;
    /// <summary>
    /// Id of the corner the single finger landed in, kept only if it is bound.
    /// </summary>
    private string? _corner;
    /// <summary>
    /// These side flags use EdgeMm, which is narrower than the corner regions.
    /// </summary>
    private bool _inLeft;
    private bool _inRight;
    private bool _inTop;
    private bool _inBottom;
    private string? _edge;
    private double _edgeLast;
    /// <summary>
    /// Finger count when the current multi-finger gesture was started; any change in the count is
    /// measured against it.
    /// </summary>
    private int _fingers;
    private (double X, double Y) _centre0;
    private double _spread0;
    /// <summary>
    /// Largest centre displacement seen in Multi, used by the tap test; it is reset only when a run
    /// begins.
    /// </summary>
    private double _maxMove;
    /// <summary>
    /// Rotation total already reported, so each Adjusted carries only the new part.
    /// </summary>
    private double _twistLast;
    private (double X, double Y) _dragLast;
    private int _dragCount;

    /// <summary>
    /// Gives the id of a running edge slide or four-finger twist, and null for drags and every
    /// other phase.
    /// </summary>
    public string? Active => _phase switch
    {
        Phase.Edge => _edge,
        Phase.Twist => "twist4",
        _ => null,
    };

    // Where each finger of the current run first touched, by contact id.
    private readonly Dictionary<int, (double X, double Y)> _landed = new();

    // Where each finger stood when the current multi-finger gesture started.
    private Dictionary<int, (double X, double Y)> _baseline = new();

    /// <summary>Drops any gesture in progress.</summary>
    public void Reset()
    {
        // The next report with contacts begins a fresh run; no Ended is produced for a gesture
        // that was running.
        _phase = Phase.Idle;
        _landed.Clear();
    }

    /// <summary>
    /// Feeds one report and returns the gesture events it produced.
    /// </summary>
    public List<GestureEvent> Process(TouchFrame frame)
    {
        var events = new List<GestureEvent>();
        var contacts = frame.Contacts;
        var now = frame.TimeMs;
        if (_phase == Phase.Idle)
        {
            if (contacts.Count == 0)
            {
                return events;
            }
            // Begin sets the phase to One or Multi, so the switch below handles this first report
            // too.
            Begin(now, contacts);
        }

        // Releases are read off the contact list, not frame.Pressed
        if (contacts.Count == 0)
        {
            // Reached from any phase, including Done, so every run closes here.
            End(now, events);
            return events;
        }
        foreach (var c in contacts)
        {
            // TryAdd keeps the first position of a finger that is already known and adds fingers
            // that arrive later; OneFinger reads its landing point from here.
            _landed.TryAdd(c.Id, (c.X, c.Y));
        }


        switch (_phase)
        {
            case Phase.One:
                if (frame.Pressed)
                {
                    _phase = Phase.Done; // a click is a click
                }
                else if (contacts.Count >= 2)
                {
                    // A second finger arrived: still one gesture being gathered, or too late to join it.
                    if (now - _start <= Tuning.GatherMs && !_emitted)
                    {
                        StartMulti(now, contacts);
                    }
                    else
                    {
                        _phase = Phase.Done;
                    }
                }
                else
                {
                    OneFinger(now, contacts[0], events);
                }
                break;

            case Phase.Edge:
                if (contacts.Count > 1)
                {
                    // A second finger after a strip gesture: the gesture is over, don't reinterpret
                    events.Add(new Ended(_edge!));
                    _phase = Phase.Done;
                }
                else
                {
                    SlideAlongEdge(contacts[0], events);
                }
                break;

            case Phase.Multi:
                Multi(now, contacts, events);
                break;

            case Phase.Twist:
                // Continues until the number of fingers changes.
                if (contacts.Count != _fingers)
                {
                    events.Add(new Ended("twist4"));
                    _phase = Phase.Done;
                }
                else
                {
                    // Rotation is the total since the baseline; subtracting the last total gives
                    // the increment, e.g. 16° then 20° gives Adjusted 4.
                    var angle = Rotation(contacts);
                    var step = angle - _twistLast;
                    _twistLast = angle;
                    if (Math.Abs(step) > 0.01)
                    {
                        events.Add(new Adjusted("twist4", step));
                    }
                }
                break;

            case Phase.Drag:
                Drag(contacts, events);
                break;

            case Phase.Done:
                // More fingers landing within the gather window still start a multi-finger gesture.
                if (contacts.Count >= 2 && !_emitted && now - _start <= Tuning.GatherMs)
                {
                    StartMulti(now, contacts);
                }
                break;
        }

        // Any event, even from a single report, locks the run against regrouping.
        if (events.Count > 0)
        {
            _emitted = true;
        }
        return events;
    }

    /// <summary>
    /// A new run starts: remember where each finger landed and, for a single finger, which corner or sides of
    /// the pad it started on.
    /// </summary>
    private void Begin(long now, IReadOnlyList<Contact> contacts)
    {
        _start = now;
        _landed.Clear();
        _emitted = false;
        _edge = null;
        _maxMove = 0;
        foreach (var c in contacts)
        {
            _landed[c.Id] = (c.X, c.Y);
        }
        // Two or more fingers in the first report skip the single-finger checks.
        if (contacts.Count >= 2)
        {
            StartMulti(now, contacts);
            return;
        }

        _phase = Phase.One;
        var first = contacts[0];
        var edge = Tuning.EdgeMm;
        var corner = Tuning.CornerMm;
        // With Width 100 and EdgeMm 6, X = 97 is on the right side; X = 92 is not, but it is
        // inside the 11 mm corner range (X ≥ 89).
        _inLeft = first.X <= edge;
        _inRight = first.X >= Width - edge;
        _inTop = first.Y <= edge;
        _inBottom = first.Y >= Height - edge;

        var left = first.X <= corner;
        var right = first.X >= Width - corner;
        var top = first.Y <= corner;
        var bottom = first.Y >= Height - corner;
        // A corner needs both axes within CornerMm. For example, (5, 60) on a 65 mm tall pad is
        // left, and bottom because 60 ≥ 54, giving corner.bottomleft.
        _corner = left && top ? "corner.topleft"
            : left && bottom ? "corner.bottomleft"
            : right && top ? "corner.topright"
            : right && bottom ? "corner.bottomright"
            : null;
        // Dropping an unbound corner means the hold never fires, while the finger can still start
        // an edge slide.
        if (_corner != null && !IsBound(_corner))
        {
            _corner = null;
        }
    }

    /// <summary>All fingers lifted: fire a tap if the run was one, and close whatever was running.</summary>
    private void End(long now, List<GestureEvent> events)
    {
        // A tap needs the run to have stayed in Multi with 3 or 4 fingers and no events. For
        // example, three fingers lifted 200 ms after landing, with the centre never more than 1.2
        // mm from its start, give tap3.
        var tapShape = _phase == Phase.Multi && !_emitted && _fingers is 3 or 4;
        if (tapShape && now - _start <= Tuning.TapMs && _maxMove < Tuning.TapMoveMm)
        {
            var id = _fingers == 3 ? "tap3" : "tap4";
            if (IsBound(id))
            {
                events.Add(new Fired(id));
            }
        }
        if (_phase == Phase.Drag)
        {
            events.Add(new DragEnded());
        }
        if (_phase == Phase.Edge)
        {
            events.Add(new Ended(_edge!));
        }
        if (_phase == Phase.Twist)
        {
            events.Add(new Ended("twist4"));
        }
        // Done and every other phase return to Idle, so the next contact starts a new run.
        _phase = Phase.Idle;
        _landed.Clear();
    }

    private void OneFinger(long now, Contact c, List<GestureEvent> events)
    {
        // Movement is measured from where the finger landed, not from the previous report.
        var landed = _landed[c.Id];
        var dx = c.X - landed.X;
        var dy = c.Y - landed.Y;
        var moved = Math.Sqrt(dx * dx + dy * dy);
        // Fires once the finger has stayed within 1.6 mm for 450 ms. A finger that wandered
        // further and came back still qualifies, since only the current distance is checked.
        if (_corner != null && moved <= Tuning.StillMm && now - _start >= Tuning.HoldMs)
        {
            events.Add(new Fired(_corner));
            _phase = Phase.Done;
            return;
        }
        if (moved < Tuning.SlideStartMm)
        {
            return;
        }

        // The longer axis must be 1.5 times the other: dx 1, dy 2 is vertical, while dx 2, dy 2.5
        // is neither and picks no strip.
        var vertical = Math.Abs(dy) > Math.Abs(dx) * 1.5;
        var horizontal = Math.Abs(dx) > Math.Abs(dy) * 1.5;
        // Vertical motion picks the left or right strip and horizontal motion the top or bottom
        // one; left wins over right and top over bottom.
        string? edge = vertical ? (_inLeft ? "edge.left" : _inRight ? "edge.right" : null)
            : horizontal ? (_inTop ? "edge.top" : _inBottom ? "edge.bottom" : null)
            : null;
        if (edge != null && IsBound(edge))
        {
            _phase = Phase.Edge;
            _edge = edge;
            // Starting from the landing point makes the first Adjusted cover the whole distance
            // slid so far.
            _edgeLast = vertical ? landed.Y : landed.X;
            events.Add(new Began(edge));
            SlideAlongEdge(c, events);
            return;
        }
        // A finger that landed on a side or corner keeps waiting until it has moved more than 2.5
        // × 1.8 = 4.5 mm. One that landed elsewhere is given up at once.
        if (moved > Tuning.SlideStartMm * 1.8 || _corner == null && !_inLeft && !_inRight && !_inTop && !_inBottom)
        {
            _phase = Phase.Done;
        }
    }

    private void SlideAlongEdge(Contact c, List<GestureEvent> events)
    {
        var vertical = _edge is "edge.left" or "edge.right";
        var position = vertical ? c.Y : c.X;
        // The sign is positive for upward motion on the side strips (Y falling, e.g. 40 to 37
        // gives +3) and for rightward motion on the top and bottom strips.
        var delta = vertical ? _edgeLast - position : position - _edgeLast;
        _edgeLast = position;
        if (Math.Abs(delta) > 0.01)
        {
            events.Add(new Adjusted(_edge!, delta));
        }
    }

    /// <summary>
    /// Called again whenever fingers join, so measurements restart from the latest grouping while
    /// _start keeps the original time.
    /// </summary>
    private void StartMulti(long now, IReadOnlyList<Contact> contacts)
    {
        _phase = Phase.Multi;
        _fingers = contacts.Count;
        _centre0 = Centre(contacts);
        _spread0 = Spread(contacts, _centre0);
        _baseline = contacts.ToDictionary(c => c.Id, c => (c.X, c.Y));
    }

    private void Multi(long now, IReadOnlyList<Contact> contacts, List<GestureEvent> events)
    {
        var count = contacts.Count;
        if (count > _fingers)
        {
            // A joining finger regroups within twice the gather window; otherwise the run is given
            // up.
            if (!_emitted && now - _start <= Tuning.GatherMs * 2)
            {
                StartMulti(now, contacts);
                return;
            }
            _phase = Phase.Done;
            return;
        }
        // A lifted finger only pauses measuring; the run ends when all fingers are up.
        if (count < _fingers)
        {
            return;
        }
        // Two fingers, or more than five, wait up to twice the gather window for more fingers to
        // join, then give up.
        if (_fingers < 3 || _fingers > 5)
        {
            if (now - _start > Tuning.GatherMs * 2)
            {
                _phase = Phase.Done;
            }
            return;
        }

        var centre = Centre(contacts);
        var dx = centre.X - _centre0.X;
        var dy = centre.Y - _centre0.Y;
        var moved = Math.Sqrt(dx * dx + dy * dy);
        _maxMove = Math.Max(_maxMove, moved);

        if (_fingers == 3 && Tuning.ThreeFingerDrag)
        {
            if (moved < 1)
            {
                return;
            }
            _phase = Phase.Drag;
            // Anchoring at the starting centre makes the first DragMoved include the movement that
            // started the drag.
            _dragLast = _centre0;
            _dragCount = count;
            events.Add(new DragStarted());
            Drag(contacts, events);
            return;
        }

        var rotation = Rotation(contacts);
        // Needs 16° of rotation while the centre has moved less than 14 × 0.7 = 9.8 mm, so a
        // turning swipe is not taken for a twist.
        if (_fingers == 4 && IsBound("twist4") && Math.Abs(rotation) >= Tuning.TwistStartDegrees && moved < Tuning.SwipeMm * 0.7)
        {
            _phase = Phase.Twist;
            _twistLast = rotation;
            events.Add(new Began("twist4"));
            // The first Adjusted carries the whole rotation so far; later ones carry differences.
            events.Add(new Adjusted("twist4", rotation));
            return;
        }

        if (_fingers == 5)
        {
            // A starting spread of 0.5 mm or less is treated as ratio 1. Otherwise, a spread
            // shrinking from 30 to 20 mm gives 0.667, which is at most 0.7, so pinch5.in; growth
            // to about 1.43 or more gives pinch5.out. Pinch is checked before twist.
            var ratio = _spread0 > 0.5 ? Spread(contacts, centre) / _spread0 : 1;
            string? id = ratio <= Tuning.PinchRatio ? "pinch5.in"
                : ratio >= 1 / Tuning.PinchRatio ? "pinch5.out"
                : Math.Abs(rotation) >= Tuning.Twist5Degrees ? (rotation > 0 ? "twist5.cw" : "twist5.ccw")
                : null;
            if (id != null)
            {
                if (IsBound(id))
                {
                    events.Add(new Fired(id));
                }
                // Ends the run even when the id is unbound, so one five-finger movement never
                // fires twice.
                _phase = Phase.Done;
            }
            return;
        }

        if (moved >= Tuning.SwipeMm)
        {
            // Direction comes from the larger axis, and a tie counts as vertical.
            var direction = Math.Abs(dx) > Math.Abs(dy) ? (dx > 0 ? "right" : "left") : (dy > 0 ? "down" : "up");
            var id = Gestures.Swipe(_fingers, direction);
            if (IsBound(id))
            {
                events.Add(new Fired(id));
            }
            _phase = Phase.Done;
        }
    }

    private void Drag(IReadOnlyList<Contact> contacts, List<GestureEvent> events)
    {
        // Dropping below two fingers ends the drag for good, even if fingers return.
        if (contacts.Count < 2)
        {
            events.Add(new DragEnded());
            _phase = Phase.Done;
            return;
        }
        var centre = Centre(contacts);
        // A change in finger count moves the centre by itself, so that report yields no movement.
        if (contacts.Count != _dragCount)
        {
            // A finger came or went: re-anchor so the centre doesn't jump.
            _dragCount = contacts.Count;
            _dragLast = centre;
            return;
        }
        var dx = centre.X - _dragLast.X;
        var dy = centre.Y - _dragLast.Y;
        _dragLast = centre;
        if (Math.Abs(dx) > 0.001 || Math.Abs(dy) > 0.001)
        {
            events.Add(new DragMoved(dx, dy));
        }
    }

    private static (double X, double Y) Centre(IReadOnlyList<Contact> contacts)
    {
        // Plain mean of the finger positions.
        return (contacts.Average(c => c.X), contacts.Average(c => c.Y));
    }

    private static double Spread(IReadOnlyList<Contact> contacts, (double X, double Y) centre)
    {
        // Mean distance of the fingers from the given centre; the five-finger pinch ratio compares
        // two of these.
        return contacts.Average(c => Math.Sqrt((c.X - centre.X) * (c.X - centre.X) + (c.Y - centre.Y) * (c.Y - centre.Y)));
    }

    /// <summary>
    /// Average rotation of the fingers about their centre since the gesture started, in degrees. Fingers too
    /// close to the centre are skipped.
    /// </summary>
    private double Rotation(IReadOnlyList<Contact> contacts)
    {
        // Each finger is compared with its baseline position about the baseline centre, so fingers
        // that joined after StartMulti are skipped.
        var centre = Centre(contacts);
        double sum = 0;
        int counted = 0;
        foreach (var c in contacts)
        {
            if (!_baseline.TryGetValue(c.Id, out var start))
            {
                continue;
            }
            var startRadius = Math.Sqrt((start.X - _centre0.X) * (start.X - _centre0.X) + (start.Y - _centre0.Y) * (start.Y - _centre0.Y));
            var radius = Math.Sqrt((c.X - centre.X) * (c.X - centre.X) + (c.Y - centre.Y) * (c.Y - centre.Y));
            // Angles of fingers within 4 mm of the centre swing wildly, so those fingers are left
            // out.
            if (startRadius < 4 || radius < 4)
            {
                continue;
            }
            var startAngle = Math.Atan2(start.Y - _centre0.Y, start.X - _centre0.X);
            var delta = Math.Atan2(c.Y - centre.Y, c.X - centre.X) - startAngle;
            // Wraps the difference into the range −π to π, so moving from 170° to −170° counts as
            // 20°, not −340°.
            while (delta > Math.PI)
            {
                delta -= 2 * Math.PI;
            }
            while (delta < -Math.PI)
            {
                delta += 2 * Math.PI;
            }
            sum += delta;
            counted++;
        }
        // Gives the mean in degrees, or 0 when no finger qualified.
        return counted == 0 ? 0 : sum / counted * 180 / Math.PI;
    }
}

/// <summary>
/// Turns continuous amounts into whole steps per trigger, carrying the remainder over to the next call.
/// </summary>
public sealed class Stepper
{
    /// <summary>
    /// Remainder not yet turned into steps, kept for each trigger.
    /// </summary>
    private readonly Dictionary<string, double> _left = new();

    public void Reset(string trigger)
    {
        _left.Remove(trigger);
    }

    public int Steps(string trigger, double amount, double stepSize)
    {
        if (stepSize <= 0)
        {
            return 0;
        }
        var total = _left.GetValueOrDefault(trigger) + amount;
        // The cast truncates toward zero, so remainders keep the sign of the total. For example, a
        // carried 0.7 plus 0.6 at step 0.5 gives 2 steps and leaves 0.3; −1.3 gives −2 and leaves
        // −0.3.
        var steps = (int)(total / stepSize);
        _left[trigger] = total - steps * stepSize;
        return steps;
    }
}
