// Stand-in for the Godot engine: the typed input that works the controls (press, select, toggle, slide, show).
using System.Globalization;

namespace Godot;

internal static class UiDriver
{
    // Handles one typed line; false when it is not a control command.
    internal static bool Handle(SceneTree tree, string line)
    {
        line = (line ?? "").Trim();
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line[..space];
        string rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (command)
        {
            case "show" when rest.Length == 0: Show(tree); return true;
            case "press" when rest.Length > 0: Press(tree, rest); return true;
            case "toggle" when rest.Length > 0: Toggle(tree, rest); return true;
            case "select" when rest.Length > 0: Select(tree, rest); return true;
            case "slide" when rest.Length > 0: Slide(tree, rest); return true;
            default: return false;
        }
    }

    // ---------- finding what is on screen ----------

    // The root window and every Window under it, in tree order.
    private static List<Window> Windows(SceneTree tree)
    {
        var nodes = new List<Node>();
        tree.Root.Collect(nodes, true);
        return nodes.OfType<Window>().Where(GodotObject.IsInstanceValid).ToList();
    }

    // A window shows when it and the window it is embedded in show.
    private static bool IsShown(Window w) =>
        w.Shown && w.IsInsideTree() && (w.GetParent()?.GetWindow() is not Window outer || IsShown(outer));

    // The windows whose controls can be worked: a shown dialog takes the input for itself.
    private static List<Window> Active(SceneTree tree)
    {
        var shown = Windows(tree).Where(IsShown).ToList();
        var dialog = shown.OfType<AcceptDialog>().LastOrDefault();
        return dialog != null ? new List<Window> { dialog } : shown;
    }

    // The visible controls of a window in tree order: hidden ones and other tabs than the current are left out,
    // and nested viewports are not entered.
    private static List<Control> Visible(Window w)
    {
        var found = new List<Control>();
        foreach (var c in w.GetChildren()) Walk(c, found);
        return found;
    }

    private static void Walk(Node n, List<Control> found)
    {
        if (n is Viewport || n is CanvasItem { Visible: false }) return;
        if (n is Control c) found.Add(c);
        var tabs = n as TabContainer;
        var current = tabs != null && tabs.CurrentTab >= 0 ? tabs.Tabs()[tabs.CurrentTab] : null;
        foreach (var child in n.GetChildren())
            if (tabs == null || child is not Control || child == current) Walk(child, found);
    }

    private static List<Control> Controls(SceneTree tree) => Active(tree).SelectMany(Visible).ToList();

    private static T Find<T>(IEnumerable<T> items, Func<T, string> text, string wanted) where T : class =>
        items.FirstOrDefault(i => text(i) == wanted) ??
        items.FirstOrDefault(i => string.Equals(text(i)?.Trim(), wanted, StringComparison.OrdinalIgnoreCase));

    // The control placed just after the visible label with that text (the next Control among its siblings).
    private static Control Beside(SceneTree tree, string label)
    {
        var l = Find(Controls(tree).OfType<Label>(), x => x.Text, label);
        var parent = l?.GetParent();
        if (parent == null) return null;
        var siblings = parent.GetChildren().ToList();
        return siblings.Skip(siblings.IndexOf(l) + 1).OfType<Control>().FirstOrDefault();
    }

    // "LABEL N": the label and the number after its last space.
    private static bool SplitNumber(string rest, out string label, out double number)
    {
        int cut = rest.LastIndexOf(' ');
        label = cut < 0 ? "" : rest[..cut].Trim();
        number = 0;
        return cut > 0 && double.TryParse(rest[(cut + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    private static void Fail(string message) => Console.Error.WriteLine("ui: " + message);

    // ---------- the commands ----------

    private static void Press(SceneTree tree, string text)
    {
        var active = Active(tree);
        var dialogButtons = active.OfType<AcceptDialog>().SelectMany(d => d.Buttons).ToList();
        var dialogButton = Find(dialogButtons.Select(b => b.Text), t => t, text);
        if (dialogButton != null)
        {
            dialogButtons.First(b => b.Text == dialogButton).Press();
            return;
        }
        var controls = active.SelectMany(Visible).ToList();
        var button = Find(controls.OfType<Button>().Where(b => b is not OptionButton), b => b.Text, text);
        if (button != null)
        {
            button.Click();
            return;
        }
        // A tab's title in a visible tab bar switches to that tab.
        foreach (var tabs in controls.OfType<TabContainer>())
        {
            var titles = Enumerable.Range(0, tabs.Tabs().Count).Select(tabs.GetTabTitle).ToList();
            var title = Find(titles, t => t, text);
            if (title == null) continue;
            tabs.CurrentTab = titles.IndexOf(title);
            return;
        }
        Fail($"no visible button \"{text}\"");
    }

    private static void Toggle(SceneTree tree, string label)
    {
        var box = Find(Controls(tree).OfType<CheckBox>(), b => b.Text, label) as BaseButton;
        if (box == null && Beside(tree, label) is BaseButton { ToggleMode: true } b) box = b;
        if (box == null) Fail($"no visible check box \"{label}\"");
        else box.Click();
    }

    private static void Select(SceneTree tree, string rest)
    {
        if (!SplitNumber(rest, out var label, out var n) || n != Math.Floor(n))
        {
            Fail("select LABEL N: N is an item's number, from 0");
            return;
        }
        switch (Beside(tree, label))
        {
            case OptionButton ob when n >= 0 && n < ob.ItemCount: ob.Choose((int)n); break;
            case ItemList list when n >= 0 && n < list.ItemCount: list.SelectedIndex = (int)n; break;
            case OptionButton or ItemList: Fail($"\"{label}\" has no item {n}"); break;
            default: Fail($"no visible option list beside \"{label}\""); break;
        }
    }

    private static void Slide(SceneTree tree, string rest)
    {
        if (!SplitNumber(rest, out var label, out var n))
            Fail("slide LABEL N: N is a number");
        else if (Beside(tree, label) is Range r)
            r.Value = n;
        else
            Fail($"no visible slider beside \"{label}\"");
    }

    private static void Show(SceneTree tree)
    {
        var o = Console.Out;
        foreach (var w in Windows(tree).Where(IsShown))
        {
            var title = w == tree.Root && DisplayServer.WindowTitle.Length > 0 ? DisplayServer.WindowTitle : w.Title;
            o.WriteLine($"window \"{title}\"");
            if (w is AcceptDialog d)
            {
                foreach (var textLine in d.DialogText.Split('\n')) o.WriteLine($"  text \"{textLine}\"");
                foreach (var b in d.Buttons) o.WriteLine($"  button \"{b.Text}\"");
            }
            foreach (var c in Visible(w))
                foreach (var l in Describe(c)) o.WriteLine("  " + l);
        }
        o.Flush();
    }

    private static IEnumerable<string> Describe(Control c)
    {
        static string N(double v) => v.ToString(CultureInfo.InvariantCulture);
        switch (c)
        {
            case Label l:
                yield return $"label \"{l.Text}\"";
                break;
            case CheckBox cb:
                yield return $"check \"{cb.Text}\" {(cb.ButtonPressed ? "on" : "off")}";
                break;
            case OptionButton ob:
                var items = string.Join(", ", Enumerable.Range(0, ob.ItemCount).Select(i => $"{i} \"{ob.GetItemText(i)}\""));
                yield return $"option \"{ob.Text}\" (selected {ob.Selected} of: {items})";
                break;
            case Button b:
                yield return $"button \"{b.Text}\"";
                break;
            case Range r:
                yield return $"slider {N(r.Value)} ({N(r.MinValue)}..{N(r.MaxValue)}, step {N(r.Step)})";
                break;
            case ItemList list:
                yield return $"list, {list.ItemCount} rows" + (list.SelectedIndex >= 0 ? $", selected {list.SelectedIndex}" : "");
                for (int i = 0; i < list.ItemCount; i++) yield return $"  {i} \"{list.GetItemText(i)}\"";
                break;
            case SubViewportContainer box:
                foreach (var vp in box.GetChildren().OfType<SubViewport>()) yield return $"viewport {vp.Size.X}x{vp.Size.Y}";
                break;
            case TabContainer tabs:
                var titles = Enumerable.Range(0, tabs.Tabs().Count)
                    .Select(i => $"\"{tabs.GetTabTitle(i)}\"" + (i == tabs.CurrentTab ? " (current)" : ""));
                yield return "tabs " + string.Join(", ", titles);
                break;
        }
    }
}
