/*
 * Declares the events the recognizer returns; Began and Ended bracket a continuous gesture named
 * by its trigger id.
 */
namespace PadPilot.Core;

/// <summary>
/// What the gesture recognizer decided. Gesture ids are dot-separated strings such as "edge.left".
/// </summary>
public abstract record GestureEvent;

/// <summary>A continuous gesture starts or stops.</summary>
public sealed record Began(string Trigger) : GestureEvent;
public sealed record Ended(string Trigger) : GestureEvent;

/// <summary>A one-off gesture happened, such as a swipe, a tap or a corner hold.</summary>
public sealed record Fired(string Trigger) : GestureEvent;

/// <summary>
/// A running continuous gesture moved by Amount since the last report: millimetres along the strip
/// for an edge slide (positive up or right), degrees for a twist (positive clockwise).
/// </summary>
public sealed record Adjusted(string Trigger, double Amount) : GestureEvent;
