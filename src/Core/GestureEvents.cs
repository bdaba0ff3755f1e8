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
public sealed record Began(String Trigger) : GestureEvent;
public sealed record Ended(String Trigger) : GestureEvent;
