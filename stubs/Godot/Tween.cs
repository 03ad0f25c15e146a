// Stand-in for the Godot engine: Tween and PropertyTweener (Node3D position and rotation properties, eased).
namespace Godot;

public class Tween : GodotObject
{
    public enum EaseType { In = 0, Out = 1, InOut = 2, OutIn = 3 }
    /// <summary>
    /// Only three of Godot's transitions are available here. Their numbers match Godot's own
    /// values.
    /// </summary>
    public enum TransitionType { Linear = 0, Sine = 1, Bounce = 9 }

    private readonly Node bound;
    private readonly List<List<PropertyTweener>> steps = new();
    private int step;
    private double stepTime;
    private bool parallelNext, killed;

    internal Tween(Node bound, SceneTree tree)
    {
        this.bound = bound;
        tree?.AddTween(this);
    }

    // A step of its own, or beside the previous one after Parallel().
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var t = new PropertyTweener(@object, property.ToString(), finalVal, duration);
        if (parallelNext && steps.Count > 0) steps[^1].Add(t);
        else steps.Add(new List<PropertyTweener> { t });
        parallelNext = false;
        return t;
    }

    public Tween Parallel()
    {
        parallelNext = true;
        return this;
    }

    public void Kill() => killed = true;

    // One frame of the tween; false once it is over (finished, killed or its node freed). It waits while its node is out of the tree.
    internal bool Advance(double delta)
    {
        if (killed || (bound != null && !IsInstanceValid(bound))) return false;
        if (bound != null && !bound.IsInsideTree()) return true;
        if (steps.Count == 0)
        {
            GD.PushError("Tween without commands, aborting.");
            return false;
        }
        while (step < steps.Count)
        {
            stepTime += delta;
            double longest = 0;
            foreach (var t in steps[step])
            {
                t.Apply(stepTime);
                longest = Math.Max(longest, t.Duration);
            }
            if (stepTime < longest) return true;
            delta = stepTime - longest;
            stepTime = 0;
            step++;
        }
        return false;
    }
}

public class PropertyTweener : GodotObject
{
    private readonly Node3D target;
    private readonly string property;
    private readonly Vector3 final;
    private Vector3 start;
    private bool started, done;
    private Tween.EaseType ease = Tween.EaseType.InOut;
    private Tween.TransitionType trans = Tween.TransitionType.Linear;

    internal readonly double Duration;

    internal PropertyTweener(GodotObject target, string property, Variant finalVal, double duration)
    {
        Duration = duration;
        this.property = property;
        // Godot can tween any property of any object, but this stub only handles these five
        // Vector3 properties of a Node3D. Anything else logs an error and leaves target null, so
        // the tweener changes nothing.
        if (target is Node3D n && finalVal.Obj is Vector3 v && property is "global_position" or "position" or "rotation" or "rotation_degrees" or "scale")
        {
            this.target = n;
            final = v;
        }
        else GD.PushError($"Tween: can't tween '{property}' of {target?.GetType().Name} to {finalVal}.");
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        this.ease = ease;
        return this;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        this.trans = trans;
        return this;
    }

    // Sets the property for `time` seconds into the tweener; the start value is read the first time.
    internal void Apply(double time)
    {
        if (done || !IsInstanceValid(target)) return;
        if (!started)
        {
            start = Value;
            started = true;
        }
        double t = Duration <= 0 ? 1 : Math.Min(1, time / Duration);
        done = t >= 1;
        Value = done ? final : start + (final - start) * (float)Eased(t);
    }

    private Vector3 Value
    {
        get => property switch
        {
            "global_position" => target.GlobalPosition,
            "position" => target.Position,
            "rotation" => target.Rotation,
            "rotation_degrees" => target.RotationDegrees,
            _ => target.Scale,
        };
        set
        {
            switch (property)
            {
                case "global_position": target.GlobalPosition = value; break;
                case "position": target.Position = value; break;
                case "rotation": target.Rotation = value; break;
                case "rotation_degrees": target.RotationDegrees = value; break;
                default: target.Scale = value; break;
            }
        }
    }

    private double Eased(double t) => ease switch
    {
        Tween.EaseType.In => In(t),
        Tween.EaseType.Out => 1 - In(1 - t),
        Tween.EaseType.InOut => t < 0.5 ? In(2 * t) / 2 : 1 - In(2 - 2 * t) / 2,
        _ => t < 0.5 ? (1 - In(1 - 2 * t)) / 2 : 0.5 + In(2 * t - 1) / 2,
    };

    // The transition's ease-in curve; the other eases are made from it.
    private double In(double t) => trans switch
    {
        Tween.TransitionType.Sine => 1 - Math.Cos(t * Math.PI / 2),
        Tween.TransitionType.Bounce => 1 - BounceOut(1 - t),
        _ => t,
    };

    private static double BounceOut(double t)
    {
        if (t < 1 / 2.75) return 7.5625 * t * t;
        if (t < 2 / 2.75) { t -= 1.5 / 2.75; return 7.5625 * t * t + 0.75; }
        if (t < 2.5 / 2.75) { t -= 2.25 / 2.75; return 7.5625 * t * t + 0.9375; }
        t -= 2.625 / 2.75;
        return 7.5625 * t * t + 0.984375;
    }
}
