// Stand-in for the Godot engine: PackedScene, which instantiates a fresh copy of an imported node tree each time.
namespace Godot;

public enum GenEditState { Disabled = 0 }

public class PackedScene : Resource
{
    // Builds a new node tree; the sub-resources it hands out (meshes, skins, animations) are shared.
    private readonly Func<Node> build;

    internal PackedScene(Func<Node> build) => this.build = build;

    /// <summary>
    /// editState is ignored here, unlike Godot.
    /// </summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)build();
}
