/*
 * Tracks which event holds each character, prop and anchor. Keys carry a prefix, so a prop and a
 * character with the same name never clash.
 */
namespace Castaway.Sim;

// Generic resource locks: characters, props, anchors.
public sealed class ResourceLocks
{
    readonly Dictionary<string, string> held = new();

    public static IEnumerable<string> Needs(EventDef e)
        => e.Characters.Select(c => "character:" + c)
            .Concat(e.Props.Select(p => "prop:" + p))
            .Concat(e.Locations.Select(l => "anchor:" + l));

    public bool TryReserve(EventDef e)
    {
        var needs = Needs(e).ToList();
        // All or nothing: if any needed key is already held, nothing is reserved.
        if (needs.Any(held.ContainsKey)) return false;
        foreach (var r in needs) held[r] = e.Id;
        return true;
    }

    public void Release(EventDef e)
    {
        // Frees every key recorded under this event's Id. The list is copied first so the
        // dictionary is not changed during enumeration.
        foreach (var r in held.Where(kv => kv.Value == e.Id).Select(kv => kv.Key).ToList()) held.Remove(r);
    }

    public bool IsFree(string resource) => !held.ContainsKey(resource);
    public int Count => held.Count;
}
