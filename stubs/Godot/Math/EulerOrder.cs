// Stand-in for the Godot engine: the Euler angle order enum.
namespace Godot;

public enum EulerOrder
{
    Yxz = 2,
}
