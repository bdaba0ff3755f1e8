/*
 * Builds touch frames by hand, runs them through a GestureRecognizer and compares the events it
 * emits, rendered as one space-separated string. Joined gates the recognizer with Resolver
 * bindings from the settings, as the engine does. Tests that set only Tuning leave IsBound unset,
 * and their swipes and taps still come out. Each sequence ends with a frame that has no fingers,
 * which is what closes the gesture.
 */
using PadPilot.Core;
using Xunit;

namespace PadPilot.Tests;

/// <summary>The gesture families, from frames made here, through the recognizer as the engine sets it up.</summary>
public class RecognizerTests
{
    /// <summary>A recognizer tuned and gated by settings, the way the engine joins the two.</summary>
    private static GestureRecognizer Joined(Settings settings, bool pro) => new()
    {
        Tuning = settings.Tuning(pro),
        IsBound = id => Resolver.IsBound(settings, id, pro),
    };

    /// <summary>
    /// Contact ids run from 1 in the order the fingers are given, so the same slot in later frames
    /// is the same finger. Calling with no fingers gives an empty frame, which the tests use as the
    /// lift.
    /// </summary>
    private static TouchFrame At(long time, params (double X, double Y)[] fingers) =>
        new(time, fingers.Select((f, i) => new Contact(i + 1, f.X, f.Y)).ToList(), false);

    /// <summary>n fingers evenly round a circle, turned by the given degrees (clockwise, as Y runs down).</summary>
    private static (double X, double Y)[] Ring(int n, double cx, double cy, double radius, double turn = 0) =>
        Enumerable.Range(0, n).Select(i =>
        {
            // Finger i sits at i*360/n degrees plus turn, converted to radians. For example, n=4
            // with turn 20 puts finger 1 at 110 degrees.
            var a = (i * 360.0 / n + turn) * Math.PI / 180;
            return (cx + radius * Math.Cos(a), cy + radius * Math.Sin(a));
        }).ToArray();

    /// <summary>
    /// Events are flattened in frame order. Adjusted amounts always show a sign, with at most two
    /// invariant-culture decimals: 20 renders as "+20". An event of any other type renders as "?",
    /// so the comparison fails.
    /// </summary>
    private static string Run(GestureRecognizer recognizer, params TouchFrame[] frames) =>
        string.Join(" ", frames.SelectMany(recognizer.Process).Select(e => e switch
        {
            Began b => "began " + b.Trigger,
            Ended x => "ended " + x.Trigger,
            Fired f => f.Trigger,
            Adjusted a => FormattableString.Invariant($"{a.Trigger}{a.Amount:+0.##;-0.##}"),
            DragStarted => "drag",
            DragMoved m => FormattableString.Invariant($"move {m.Dx:0.##},{m.Dy:0.##}"),
            DragEnded => "drop",
            _ => "?",
        }));

    [Fact]
    public void EdgeSlideRunsOnlyOnABoundEdge()
    {
        // Y falls by 3 and then by 2, and the amounts +3 and +2 match those per-frame rises. The
        // top-edge slide shows that the unbound gate stops even the began event.
        var recognizer = Joined(new Settings(), pro: false);
        // Up the right edge, which the defaults set to volume.
        Assert.Equal("began edge.right edge.right+3 edge.right+2 ended edge.right",
            Run(recognizer, At(0, (97, 40)), At(20, (97, 37)), At(40, (97, 35)), At(60)));
        // Along the top edge, which is bound to nothing.
        Assert.Equal("", Run(recognizer, At(100, (50, 3)), At(120, (54, 3)), At(140)));
    }

    [Fact]
    public void CornerHoldFiresOnceAfterTheHoldTime()
    {
        var recognizer = Joined(new Settings(), pro: false);
        // The finger drifts by at most half a unit and rests until 700 ms, yet only one event
        // comes out. A longer rest does not repeat it.
        Assert.Equal("corner.topleft",
            Run(recognizer, At(0, (3, 3)), At(200, (3.5, 3.5)), At(460, (3.5, 3.2)), At(700, (3.5, 3.2)), At(720)));
        // Bottom left is not bound by default, so resting there does nothing.
        Assert.Equal("", Run(recognizer, At(1000, (3, 62)), At(1600, (3, 62)), At(1700)));
    }

    [Theory]
    [InlineData(3, 15, 0, "swipe3.right")]
    [InlineData(4, 0, -15, "swipe4.up")]
    [InlineData(3, -10, 12, "swipe3.down")]
    [InlineData(4, -15, 0, "swipe4.left")]
    public void SwipesFireOnceInTheLongerDirection(int fingers, double dx, double dy, string expected)
    {
        var recognizer = new GestureRecognizer { Tuning = new Settings().Tuning(pro: true) };
        // The ring moves half the offset, then all of it, then holds still. For (-10, 12), |12|
        // beats |10|, so the swipe goes down.
        Assert.Equal(expected, Run(recognizer,
            At(0, Ring(fingers, 50, 32, 10)),
            At(80, Ring(fingers, 50 + dx / 2, 32 + dy / 2, 10)),
            At(160, Ring(fingers, 50 + dx, 32 + dy, 10)),
            At(240, Ring(fingers, 50 + dx, 32 + dy, 10)),
            At(300)));
    }

    [Theory]
    [InlineData(3, 200, 1, "tap3")]
    [InlineData(4, 150, 1, "tap4")]
    [InlineData(3, 400, 1, "")]   // held too long
    [InlineData(4, 150, 4, "")]   // wandered too far
    public void TapNeedsAQuickStillTouch(int fingers, int liftMs, double move, string expected)
    {
        var recognizer = new GestureRecognizer { Tuning = new Settings().Tuning(pro: true) };
        // The middle frame comes at half the lift time. At 400 ms the touch is too long, and a
        // 4-unit drift is too far.
        Assert.Equal(expected, Run(recognizer,
            At(0, Ring(fingers, 50, 32, 10)),
            At(liftMs / 2, Ring(fingers, 50 + move, 32, 10)),
            At(liftMs)));
    }

    [Fact]
    public void FourFingerTwistAdjustsByTheNewRotationAndNeedsPro()
    {
        TouchFrame[] Frames() =>
            [At(0, Ring(4, 50, 32, 12)), At(50, Ring(4, 50, 32, 12, 20)), At(100, Ring(4, 50, 32, 12, 25)), At(150)];
        // Each amount is the turn since the previous frame: 0 to 20 gives +20, then 20 to 25 gives
        // +5. Without pro, the same frames give nothing.
        Assert.Equal("began twist4 twist4+20 twist4+5 ended twist4", Run(Joined(new Settings(), pro: true), Frames()));
        Assert.Equal("", Run(Joined(new Settings(), pro: false), Frames()));
    }

    [Theory]
    [InlineData(0.6, 0, "pinch5.in")]
    [InlineData(1.5, 0, "pinch5.out")]
    [InlineData(1, 40, "twist5.cw")]
    [InlineData(1, -40, "twist5.ccw")]
    public void FiveFingersPinchOrTwistOnce(double scale, double turn, string expected)
    {
        var recognizer = Joined(new Settings(), pro: true);
        // Scale and turn are applied twice: at 0.6 the radius goes 15, 9, 5.4, and a turn of 40
        // reaches 80 degrees. Even so, only one event is emitted.
        Assert.Equal(expected, Run(recognizer,
            At(0, Ring(5, 50, 32, 15)),
            At(100, Ring(5, 50, 32, 15 * scale, turn)),
            At(200, Ring(5, 50, 32, 15 * scale * scale, turn * 2)),
            At(300)));
    }

    [Fact]
    public void ThreeFingerDragMovesAndReanchorsWhenAFingerLifts()
    {
        var recognizer = Joined(new Settings { ThreeFingerDrag = true }, pro: true);
        var start = Ring(3, 50, 32, 10);
        (double X, double Y)[] Moved(double dx, double dy, int count = 3) =>
            start.Take(count).Select(p => (p.X + dx, p.Y + dy)).ToArray();
        // The moves are deltas from the previous frame: (3,-1) minus (2,0) gives 1,-1. When the
        // third finger lifts at 150 no move is emitted, and the next move of (4,-1) against (3,-1)
        // gives 1,0.
        Assert.Equal("drag move 2,0 move 1,-1 move 1,0 drop", Run(recognizer,
            At(0, start), At(50, Moved(2, 0)), At(100, Moved(3, -1)),
            At(150, Moved(3, -1, 2)), At(200, Moved(4, -1, 2)), At(250)));
    }
}
