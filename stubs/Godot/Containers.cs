// Stand-in for the Godot engine: the containers (their layout is not computed; TabContainer keeps its current tab).
namespace Godot;

public class Container : Control
{
    internal Container() { }
}

public class VBoxContainer : Container
{
    public VBoxContainer() { }
}

public class HBoxContainer : Container
{
    public HBoxContainer() { }
}

public class GridContainer : Container
{
    public GridContainer() { }

    public int Columns { get; set; } = 1;
}

public class MarginContainer : Container
{
    public MarginContainer() { }
}

public class ScrollContainer : Container
{
    public enum ScrollMode { Disabled = 0 }

    public ScrollContainer() { }

    public ScrollMode HorizontalScrollMode { get; set; }
}

// Each Control child is a tab, titled by its name; only the current tab is shown (the first one until another is chosen).
public class TabContainer : Container
{
    private int current;

    public TabContainer() { }

    internal List<Control> Tabs()
    {
        var tabs = new List<Control>();
        foreach (var child in GetChildren())
            if (child is Control c) tabs.Add(c);
        return tabs;
    }

    internal int CurrentTab
    {
        get
        {
            int count = Tabs().Count;
            return count == 0 ? -1 : Math.Clamp(current, 0, count - 1);
        }
        // Stores any index; Godot rejects out-of-range ones. The getter clamps on reading.
        set => current = value;
    }

    internal string GetTabTitle(int idx) => Tabs()[idx].Name.ToString();
}
