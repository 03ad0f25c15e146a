// Stand-in for the Godot engine: Resource (a name and a shallow Duplicate).
namespace Godot;

public class Resource : GodotObject
{
    public string ResourceName { get; set; } = "";

    /// <summary>
    /// Takes no subresources flag, unlike Godot's Duplicate(bool subresources = false).
    /// </summary>
    public Resource Duplicate()
    {
        var copy = (Resource)MemberwiseClone();
        Performance.StandInObjectMade(copy);
        return copy;
    }
}
