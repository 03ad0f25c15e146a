// Stand-in for the Godot engine: AcceptDialog and ConfirmationDialog (windows that start hidden; OK confirms and hides).
namespace Godot;

public class AcceptDialog : Window
{
    public event Action Confirmed;

    // The dialog's own buttons (text and what pressing does), kept as data rather than as child nodes.
    internal readonly List<(string Text, Action Press)> Buttons = new();

    internal AcceptDialog()
    {
        Shown = false;
        Title = "Alert!";
        Buttons.Add(("OK", () =>
        {
            Shown = false;
            foreach (Action h in Confirmed?.GetInvocationList() ?? System.Array.Empty<Delegate>())
                SceneTree.Guard(h);
        }));
    }

    public string DialogText { get; set; } = "";
}

public class ConfirmationDialog : AcceptDialog
{
    public ConfirmationDialog()
    {
        Title = "Please Confirm...";
        Buttons.Add(("Cancel", () => Shown = false));
    }
}
