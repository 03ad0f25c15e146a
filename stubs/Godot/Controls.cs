// Stand-in for the Godot engine: CanvasItem, CanvasLayer, Control and the plain controls (looks kept as data, never drawn).
namespace Godot;

public class CanvasItem : Node
{
    internal CanvasItem() { }

    public Color Modulate { get; set; } = new Color(1f, 1f, 1f, 1f);

    internal bool Visible { get; set; } = true;
}

public class CanvasLayer : Node
{
    public CanvasLayer() { }
}

public class Control : CanvasItem
{
    public enum LayoutPreset { FullRect = 15 }

    [Flags]
    public enum SizeFlags { ExpandFill = 3 }

    private readonly Dictionary<string, int> constantOverrides = new();

    public Control() { }

    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; }
    public SizeFlags SizeFlagsVertical { get; set; }
    public StringName ThemeTypeVariation { get; set; }

    internal LayoutPreset? AnchorsPreset { get; private set; }

    /// <summary>
    /// The override is only stored here and nothing reads it back; Godot applies it to the
    /// control's theme lookups.
    /// </summary>
    public void AddThemeConstantOverride(StringName name, int constant) => constantOverrides[name] = constant;

    /// <summary>
    /// Only the preset is stored here, while Godot also moves the anchors and offsets so the
    /// control takes that place.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset) => AnchorsPreset = preset;
}

public class Label : Control
{
    public Label() { }

    public string Text { get; set; } = "";
}

public class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    private bool pressed;

    internal BaseButton() { }

    // Toggle buttons keep their pressed state; plain buttons only click.
    internal bool ToggleMode { get; set; }

    public bool ButtonPressed
    {
        get => pressed;
        set
        {
            if (!ToggleMode || value == pressed) return;
            pressed = value;
            foreach (ToggledEventHandler h in Toggled?.GetInvocationList() ?? System.Array.Empty<Delegate>())
                SceneTree.Guard(() => h(value));
        }
    }

    // A click by the user: a toggle button flips (raising Toggled), then Pressed is raised.
    internal void Click()
    {
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        foreach (Action h in Pressed?.GetInvocationList() ?? System.Array.Empty<Delegate>())
            SceneTree.Guard(h);
    }
}

public class Button : BaseButton
{
    public Button() { }

    public string Text { get; set; } = "";
    public bool ClipText { get; set; }
}

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler ItemSelected;

    private readonly List<string> items = new();
    private int selected = -1;

    public OptionButton() { }

    internal int ItemCount => items.Count;

    internal string GetItemText(int idx) => items[idx];

    public void AddItem(string label)
    {
        items.Add(label ?? "");
        if (selected < 0) Selected = 0;
    }

    // Selecting from code shows the item without raising ItemSelected; -1 (or out of range) selects nothing.
    public int Selected
    {
        get => selected;
        set
        {
            selected = value >= 0 && value < items.Count ? value : -1;
            Text = selected >= 0 ? items[selected] : "";
        }
    }

    // The user picking an item from the list.
    internal void Choose(int idx)
    {
        Selected = idx;
        if (selected < 0) return;
        foreach (ItemSelectedEventHandler h in ItemSelected?.GetInvocationList() ?? System.Array.Empty<Delegate>())
            SceneTree.Guard(() => h(idx));
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler ValueChanged;

    private double value, min, max = 100, step = 0.01;

    internal Range() { }

    public double MinValue { get => min; set { min = value; Value = this.value; } }
    public double MaxValue { get => max; set { max = value; Value = this.value; } }
    public double Step { get => step; set { step = value; Value = this.value; } }

    // Kept on the step grid counted from MinValue and within MinValue..MaxValue; a change raises ValueChanged.
    public double Value
    {
        get => value;
        set
        {
            double v = value;
            if (step > 0) v = min + Math.Round((v - min) / step) * step;
            if (v > max) v = max;
            if (v < min) v = min;
            if (v == this.value) return;
            this.value = v;
            foreach (ValueChangedEventHandler h in ValueChanged?.GetInvocationList() ?? System.Array.Empty<Delegate>())
                SceneTree.Guard(() => h(v));
        }
    }
}

public class HSlider : Range
{
    public HSlider() { }
}

public class ItemList : Control
{
    private readonly List<string> items = new();

    public ItemList() { }

    public bool SameColumnWidth { get; set; }

    internal int ItemCount => items.Count;

    internal int SelectedIndex { get; set; } = -1;

    internal string GetItemText(int idx) => items[idx];

    public int AddItem(string text)
    {
        items.Add(text ?? "");
        return items.Count - 1;
    }

    public void Clear()
    {
        items.Clear();
        SelectedIndex = -1;
    }
}

public class ColorRect : Control
{
    public ColorRect() { }

    public Color Color { get; set; } = new Color(1f, 1f, 1f, 1f);
}

public class SubViewportContainer : Container
{
    public SubViewportContainer() { }

    public bool Stretch { get; set; }
}

public class TextServer : GodotObject
{
    public enum AutowrapMode { WordSmart = 3 }

    private TextServer() { }
}
