/*
 * Props in the world that actors can hold or wear. Hold reparents a prop under a hand node, and
 * PutAt reparents it into a world node at a global spot. Both first stop any fall tween and reel
 * in any cast line.
 */
namespace Castaway.Game;
using Godot;

public partial class Prop : Node3D
{
    public string Id;
    public string State = "whole";
    public Vector3 Home;
    public Node3D Holder;      // who's holding it
    public Actor Wearer;       // who's wearing it
    public Tween Fall;         // fall tween, killed on any move
    /// <summary>One place prop state changes are announced; fires equally for
    /// events and idle activities so presentation never depends on who did it.</summary>
    public System.Action<Prop, string> OnState;
    /// <summary>
    /// All state changes go through here, so OnState listeners see the same change whoever made it.
    /// </summary>
    public void SetState(string state)
    {
        State = state;
        OnState?.Invoke(this, state);
    }
    public static readonly Vector3 RodTip = new(0f, 1.7f, 0f);
    FishingLine cast;
    /// <summary>
    /// The cast line child is created on the first cast and reused afterwards. While the line is
    /// out, any "Line" and "Bob" children are hidden, and ReelIn shows them again.
    /// </summary>
    public void CastTo(Vector3 end)
    {
        if (cast is null)
        {
            cast = new FishingLine { Rod = this, Name = "CastLine" };
            AddChild(cast);
        }
        cast.Start(end);
        foreach (var n in new[] { "Line", "Bob" })
            if (GetNodeOrNull<Node3D>(n) is { } m) m.Visible = false;
    }
    public void ReelIn()
    {
        // Without a prior cast there is no line to stop and nothing to unhide.
        if (cast is null) return;
        cast.Stop();
        foreach (var n in new[] { "Line", "Bob" })
            if (GetNodeOrNull<Node3D>(n) is { } m) m.Visible = true;
    }
    /// <summary>
    /// This is false until the first cast.
    /// </summary>
    public bool LineOut => cast?.Out ?? false;
    public void Hold(Node3D hand, Vector3 offset, Vector3 rotDeg)
    {
        Fall?.Kill();
        ReelIn();
        GetParent()?.RemoveChild(this);
        hand.AddChild(this);
        Position = offset; RotationDegrees = rotDeg;
        Holder = hand; Visible = true;
    }
    public void PutAt(Node world, Vector3 at, Vector3? rotDeg = null)
    {
        Fall?.Kill();
        ReelIn();
        var p = GetParent();
        // The prop is reparented only when it is not already under world. GlobalPosition is set
        // after the move, so at is in world space.
        if (!ReferenceEquals(p, world))
        { p?.RemoveChild(this); world.AddChild(this); }
        GlobalPosition = at;
        RotationDegrees = rotDeg ?? Vector3.Zero;
        Holder = null;
    }
}
