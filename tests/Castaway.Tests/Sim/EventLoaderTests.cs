/*
 * Tests the event loader's two stages: Parse, which refuses malformed JSON and fields of the wrong
 * shape, and Validate, which checks names against the game content registry. Each case starts from
 * one valid event with one field replaced at a dotted path, then looks for an error whose message
 * starts with the expected text. A last test checks that LoadAll reads folders in the order given,
 * passes over a missing folder and a non-JSON file, and keeps the first of two events sharing an
 * id.
 */
using System.Text.Json.Nodes;
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class EventLoaderTests
{
    /// <summary>
    /// A minimal event that both stages accept: Frank walks to an anchor for one second.
    /// </summary>
    const string Valid = """
        {"schema_version": 1, "id": "test_event", "name": "test", "category": "everyday", "content_rating": "family",
         "requirements": {"characters": ["frank"]},
         "sequence": [{"action": "walk_to", "actor": "frank", "target": "anchor:crate", "duration": 1}]}
        """;

    // Valid with `path` (dotted) set to the JSON `value`.
    static string With(string path, string value)
    {
        var root = JsonNode.Parse(Valid).AsObject();
        var keys = path.Split('.');
        var o = root;
        // Missing levels are created as empty objects: requirements.weather adds weather under the
        // existing requirements, while dates.from creates dates first.
        foreach (var k in keys[..^1]) o = (JsonObject)(o[k] ??= new JsonObject());
        // The value is parsed as JSON, so strings need their own quotes and "null" sets a JSON
        // null.
        o[keys[^1]] = JsonNode.Parse(value);
        return root.ToJsonString();
    }

    [Fact]
    public void IdleContentLoadsAndValidatesClean()
    {
        var errors = new List<ValidationError>();
        var idle = IdleContent.Load(errors);
        foreach (var e in idle) EventLoader.Validate(e, GameContent.Registry(), errors);
        Assert.Empty(errors.Select(e => e.ToString()));
        // The idle content holds 14 distinct ids.
        Assert.Equal(14, idle.Select(e => e.Id).Distinct().Count());
    }

    [Theory]
    [InlineData(null, "{ nope", "not valid JSON")]
    [InlineData(null, "[]", "top level is not an object")]
    [InlineData("schema_version", "2", "schema_version must be 1")]
    [InlineData("id", "\"Test-Event\"", "id missing or not lower_snake_case")]
    [InlineData("name", "null", "name missing")]
    [InlineData("category", "\" \"", "category missing")]
    [InlineData("content_rating", "\"spicy\"", "content_rating must be")]
    [InlineData("weight", "0", "weight must be positive")]
    [InlineData("cooldown_hours", "-1", "cooldown_hours must not be negative")]
    [InlineData("requirements.weather", "[\"drizzle\"]", "unknown weather drizzle")]
    [InlineData("requirements.time_of_day", "[\"noon\"]", "unknown time_of_day noon")]
    [InlineData("requirements.time_of_day", "[\"7\"]", "unknown time_of_day 7")]
    [InlineData("sequence", "[]", "sequence is empty")]
    [InlineData("sequence", "{}", "sequence is not a list")]
    [InlineData("sequence", "[1]", "sequence: step is not an object")]
    [InlineData("cleanup", "[{\"duration\": 1}]", "cleanup: step without action")]
    [InlineData("outcomes", "[1]", "outcome is not an object")]
    [InlineData("outcomes", "[{\"weight\": 1}]", "outcome without id")]
    [InlineData("outcomes", "[{\"id\": \"o\", \"weight\": 0}]", "outcome weight must be positive")]
    [InlineData("outcomes", "[{\"id\": \"o\", \"effects\": [{\"story\": \"raft\"}]}]", "outcome effect must be")]
    [InlineData("outcomes", "[{\"id\": \"o\", \"effects\": [{\"story\": \"raft:2\", \"x\": 1}]}]", "outcome effect must be")]
    [InlineData("story", "{\"arc\": \"raft\"}", "story needs an arc and a stage")]
    [InlineData("dates", "{\"from\": \"12-24\", \"to\": \"01-32\"}", "dates need from and to as MM-DD")]
    public void ParseRefuses(string path, string value, string message)
    {
        var errors = new List<ValidationError>();
        // A null path means the value is the whole file. A refused parse returns null and tags
        // each error with the file name passed in.
        Assert.Null(EventLoader.Parse(path == null ? value : With(path, value), "t.json", errors));
        Assert.Contains(errors, e => e.Source == "t.json" && e.Message.StartsWith(message));
    }

    [Theory]
    [InlineData("category", "\"cooking\"", "unknown category cooking")]
    [InlineData("requirements.characters", "[\"frank\", \"bob\"]", "unknown character bob")]
    [InlineData("requirements.props", "[\"laser\"]", "unknown prop laser")]
    [InlineData("requirements.locations", "[\"moon\"]", "unknown location moon")]
    [InlineData("sequence", "[{\"action\": \"teleport\"}]", "unknown action teleport")]
    [InlineData("cleanup", "[{\"action\": \"teleport\"}]", "unknown action teleport")]
    [InlineData("outcomes", "[{\"id\": \"o\", \"steps\": [{\"action\": \"teleport\"}]}]", "unknown action teleport")]
    [InlineData("sequence", "[{\"action\": \"wait\", \"actor\": \"bob\"}]", "wait: unknown actor bob")]
    [InlineData("sequence", "[{\"action\": \"wait\", \"actor\": \"clive\"}]", "wait: actor clive is not in requirements.characters")]
    [InlineData("sequence", "[{\"action\": \"place\", \"place_at\": \"crate\"}]", "place: place_at must be anchor:, prop: or actor: (crate)")]
    [InlineData("sequence", "[{\"action\": \"walk_to\", \"to\": \"anchor:moon\"}]", "walk_to: unknown to anchor:moon")]
    [InlineData("sequence", "[{\"action\": \"walk_to\", \"from\": \"prop:laser\"}]", "walk_to: unknown from prop:laser")]
    [InlineData("sequence", "[{\"action\": \"look_at\", \"target\": \"actor:bob\"}]", "look_at: unknown target actor:bob")]
    [InlineData("sequence", "[{\"action\": \"look_at\", \"target\": \"ship:x\"}]", "look_at: unknown target ship:x")]
    [InlineData("sequence", "[{\"action\": \"prop_swap\", \"remove\": \"laser\"}]", "prop_swap: unknown prop laser")]
    [InlineData("sequence", "[{\"action\": \"face\", \"face\": \"smirk\"}]", "face: unknown face smirk")]
    [InlineData("sequence", "[{\"action\": \"effect\", \"effect\": \"lasers\"}]", "effect: unknown effect lasers")]
    [InlineData("sequence", "[{\"action\": \"wait\", \"timeout\": -1}]", "wait: negative time")]
    [InlineData("sequence", "[{\"action\": \"bubble\", \"text\": \"thirty-one characters, exactly!\"}]", "bubble: text must be 30")]
    [InlineData("sequence", "[{\"action\": \"bubble\", \"text\": \"two\\nlines\"}]", "bubble: text must be 30")]
    public void ValidateRefuses(string path, string value, string message)
    {
        var errors = new List<ValidationError>();
        // These variants parse without errors, so every error checked here comes from Validate and
        // carries the event id.
        var e = EventLoader.Parse(With(path, value), "t.json", errors);
        Assert.Empty(errors);
        EventLoader.Validate(e, GameContent.Registry(), errors);
        Assert.Contains(errors, x => x.EventId == "test_event" && x.Message.StartsWith(message));
    }

    [Fact]
    public void LoadAllSkipsBadFilesAndDuplicateIds()
    {
        using var core = new TempDir();
        using var mod = new TempDir();
        File.WriteAllText(core.File("a.json"), With("id", "\"dup\""));
        File.WriteAllText(core.File("b.json"), With("schema_version", "2"));
        File.WriteAllText(mod.File("a.json"), With("id", "\"dup\""));
        File.WriteAllText(mod.File("c.json"), With("id", "\"other\""));
        File.WriteAllText(mod.File("notes.txt"), "not an event");

        var errors = new List<ValidationError>();
        // The missing folder sits between the other two and must not produce an error.
        var defs = EventLoader.LoadAll(new[] { core.Path, core.File("missing"), mod.Path }, GameContent.Registry(), errors);

        // The dup in the core folder wins because that folder is read first; the mod's copy is
        // dropped, and notes.txt is not read as an event.
        Assert.Equal(new[] { ("dup", core.File("a.json")), ("other", mod.File("c.json")) }, defs.Select(d => (d.Id, d.Source)));
        // Exactly two errors come back, in reading order: the wrong schema version in core, then
        // the duplicate in mod.
        Assert.Equal(new[] { (core.File("b.json"), "schema_version must be 1"), (mod.File("a.json"), "duplicate id - skipped") },
            errors.Select(e => (e.Source, e.Message)));
    }
}
