/*
 * Builds the everyday idle events from JSON text kept inside the class. Load walks the Json array
 * in order and hands each string to EventLoader.Parse, together with the tag "idle" and the
 * caller's error list. It keeps every definition that comes back non-null. Nothing is cached, so
 * each call parses all fourteen strings again and returns a new list. Whatever the parser records
 * goes into the errors list the caller supplied, which Load passes straight through without
 * clearing or reading, so a caller can gather problems from several loads in one list and check it
 * once.
 */
using System.Collections.Generic;

namespace Castaway.Sim
{
    /// <summary>
    /// The everyday layer: running around, fishing, napping, dancing.
    /// These are what fill the gaps between chronicle moments, and they're
    /// why Frank looks like he's got things to do at 4am.
    ///
    /// They're ordinary events — same format, same validator, same dropout
    /// rules — just with small weights and no cooldown. An idle event that
    /// can't run (no fishing rod to fish with) drops out like any other and
    /// Frank does something else.
    /// </summary>
    public static class IdleContent
    {
        /// <summary>
        /// Returns at most fourteen definitions, one per string in Json and in the same order. A
        /// string that fails to parse does not stop the loop; that event is simply left out. If
        /// only the third string failed, the result would have thirteen entries with by the fire
        /// missing. The errors argument is handed to the parser untouched, so after the call it
        /// holds whatever it held before plus whatever the parser appended.
        /// </summary>
        public static List<EventDef> Load(List<ValidationError> errors)
        {
            // A new list is built on each call, so a caller may add to or remove from the result
            // without changing what later calls return.
            var list = new List<EventDef>();
            // Json is a static readonly field with an initializer, so it is filled before Load
            // first runs. The loop order is the array order, which is the order of the returned
            // list.
            foreach (string json in Json)
            {
                // The same "idle" tag goes with every entry. Load never looks at it again, so any
                // meaning it has comes from the parser.
                var def = EventLoader.Parse(json, "idle", errors);
                // Load drops a null result without a message of its own; the only record of why is
                // what the parser put in errors.
                if (def != null) list.Add(def);
            }
            // The list is empty if every string fails, but it is never null.
            return list;
        }

        /// <summary>
        /// Fourteen event definitions, written as C# verbatim strings in which each quote inside
        /// the JSON is doubled; a single quote would end the string. All entries share
        /// schema_version 1, category everyday, a family rating, cooldown_hours 0, duration_seconds
        /// 45 and empty outcomes. Weights run from 3 for dance alone to 6 for beachcomb, 61 in
        /// total. Targets carry a prop:, anchor: or actor: prefix. Every entry that picks up a prop
        /// places it back in cleanup, and every entry that sits or lies down has stand_up or get_up
        /// in cleanup.
        /// </summary>
        private static readonly string[] Json =
        {
@"{""schema_version"": 1, ""id"": ""idle_quiet_fishing"", ""name"": ""quiet fishing"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 5, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""weather"": [""sunny"", ""windy""], ""props"": [""fishing_rod""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""prop:fishing_rod"", ""timeout"": 20},
    {""action"": ""pick_up"", ""actor"": ""frank"", ""prop"": ""fishing_rod""},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:fishing_rock"", ""timeout"": 20},
    {""action"": ""turn_to"", ""actor"": ""frank"", ""target"": ""anchor:fishing_cast""},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""throw"", ""duration"": 1.6},
    {""action"": ""effect"", ""effect"": ""splash"", ""target"": ""anchor:fishing_cast"", ""duration"": 1},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""hold_rod"", ""duration"": 6},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""tug"", ""duration"": 2},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""hold_rod"", ""duration"": 5},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""tug"", ""duration"": 2},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""sleepy"", ""gesture"": ""yawn"", ""duration"": 2.5},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""tug"", ""duration"": 2},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""angry"", ""gesture"": ""shake_fist"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""place"", ""prop"": ""fishing_rod"", ""place_at"": ""anchor:crate""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_read_awhile"", ""name"": ""read awhile"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 5, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""props"": [""magazine""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""prop:magazine"", ""timeout"": 20},
    {""action"": ""pick_up"", ""actor"": ""frank"", ""prop"": ""magazine""},
    {""action"": ""sit_down"", ""actor"": ""frank"", ""target"": ""anchor:reading_log"", ""seat"": true},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""happy""},
    {""action"": ""wait"", ""duration"": 16},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""surprised""},
    {""action"": ""wait"", ""duration"": 4}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""stand_up"", ""actor"": ""frank""},
    {""action"": ""place"", ""prop"": ""magazine"", ""place_at"": ""anchor:reading_log""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_by_the_fire"", ""name"": ""by the fire"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 5, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_fire"", ""timeout"": 20},
    {""action"": ""turn_to"", ""actor"": ""frank"", ""target"": ""anchor:cook_spot""},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""fan"", ""duration"": 3},
    {""action"": ""sit_down"", ""actor"": ""frank""},
    {""action"": ""wait"", ""duration"": 11},
    {""action"": ""stand_up"", ""actor"": ""frank""},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""stretch"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""stand_up"", ""actor"": ""frank""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_push_ups"", ""name"": ""push ups"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""weather"": [""sunny"", ""windy"", ""heatwave""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:exercise_spot"", ""timeout"": 20},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""stretch"", ""duration"": 3},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""pushups"", ""duration"": 6},
    {""action"": ""effect"", ""effect"": ""sweat"", ""target"": ""actor:frank"", ""duration"": 2},
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""smug"", ""gesture"": ""stretch"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_tidy_camp"", ""name"": ""tidy camp"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 5, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:crate"", ""timeout"": 20},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""fix"", ""duration"": 4, ""loop"": true},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:shelter_front"", ""timeout"": 20},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""fix"", ""duration"": 4, ""loop"": true},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""smug"", ""gesture"": ""nod"", ""duration"": 2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_centre"", ""timeout"": 20}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
@"{""schema_version"": 1, ""id"": ""idle_watch_clive"", ""name"": ""watch clive"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank"", ""clive""], ""weather"": [""sunny"", ""windy""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""actor:clive"", ""timeout"": 20},
    {""action"": ""turn_to"", ""actor"": ""frank"", ""target"": ""actor:clive""},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""happy"", ""gesture"": ""wave"", ""duration"": 2},
    {""action"": ""sit_down"", ""actor"": ""frank""},
    {""action"": ""wait"", ""duration"": 7},
    {""action"": ""stand_up"", ""actor"": ""frank""},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""smug"", ""gesture"": ""nod"", ""duration"": 1.5}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""stand_up"", ""actor"": ""frank""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_eye_the_coconuts"", ""name"": ""eye the coconuts"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:palm_tall_base"", ""timeout"": 20},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""neutral"", ""gesture"": ""look_around"", ""duration"": 2.5},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""push"", ""duration"": 3.5, ""loop"": true},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""angry"", ""gesture"": ""shake_fist"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
@"{""schema_version"": 1, ""id"": ""idle_beachcomb"", ""name"": ""beachcomb"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 6, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:beach_west"", ""timeout"": 20},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""pickup"", ""duration"": 1.2},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""look_around"", ""duration"": 2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:sandcastle_spot"", ""timeout"": 20},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""pickup"", ""duration"": 1.2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:beach_east"", ""timeout"": 20},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""happy"", ""gesture"": ""wave"", ""duration"": 2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_centre"", ""timeout"": 20}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
@"{""schema_version"": 1, ""id"": ""idle_hail_a_ship"", ""name"": ""hail a ship"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:beach_east"", ""timeout"": 20},
    {""action"": ""turn_to"", ""actor"": ""frank"", ""target"": ""anchor:water_far""},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""surprised"", ""gesture"": ""look_around"", ""duration"": 2.5},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""happy"", ""gesture"": ""wave"", ""duration"": 3},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""embarrassed"", ""gesture"": ""shake_head"", ""duration"": 2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_centre"", ""timeout"": 20}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
@"{""schema_version"": 1, ""id"": ""idle_lie_in_the_sun"", ""name"": ""lie in the sun"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""weather"": [""sunny""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:sunbathe_spot"", ""timeout"": 20},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""yawn"", ""duration"": 2},
    {""action"": ""lie_down"", ""actor"": ""frank"", ""target"": ""anchor:sunbathe_spot""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""happy""},
    {""action"": ""wait"", ""duration"": 18},
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""stretch"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_hammock_rest"", ""name"": ""hammock rest"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""weather"": [""sunny"", ""windy"", ""heatwave""], ""props"": [""hammock""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:hammock_side"", ""timeout"": 20},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""yawn"", ""duration"": 2},
    {""action"": ""lie_down"", ""actor"": ""frank"", ""target"": ""anchor:hammock_mid""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""sleepy""},
    {""action"": ""wait"", ""duration"": 18},
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""stretch"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""get_up"", ""actor"": ""frank""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_dance_alone"", ""name"": ""dance alone"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 3, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""weather"": [""sunny"", ""windy"", ""heatwave""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_centre"", ""timeout"": 20},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""happy""},
    {""action"": ""effect"", ""effect"": ""notes"", ""target"": ""actor:frank"", ""duration"": 5},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""dance"", ""duration"": 6, ""loop"": true},
    {""action"": ""emote"", ""actor"": ""frank"", ""face"": ""embarrassed"", ""gesture"": ""look_around"", ""duration"": 2}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
@"{""schema_version"": 1, ""id"": ""idle_carry_water"", ""name"": ""carry water"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""], ""props"": [""bucket""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""prop:bucket"", ""timeout"": 20},
    {""action"": ""pick_up"", ""actor"": ""frank"", ""prop"": ""bucket""},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:beach_west"", ""timeout"": 20},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""pickup"", ""duration"": 1.2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_fire"", ""timeout"": 20},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""nod"", ""duration"": 1.5},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:crate"", ""timeout"": 20}
  ],
  ""outcomes"": [],
  ""cleanup"": [
    {""action"": ""place"", ""prop"": ""bucket"", ""place_at"": ""anchor:crate""},
    {""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}
  ]
}",
@"{""schema_version"": 1, ""id"": ""idle_check_the_tent"", ""name"": ""check the tent"", ""category"": ""everyday"", ""content_rating"": ""family"", ""weight"": 4, ""cooldown_hours"": 0, ""duration_seconds"": 45,
  ""requirements"": {""characters"": [""frank""]},
  ""sequence"": [
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:shelter_front"", ""timeout"": 20},
    {""action"": ""turn_to"", ""actor"": ""frank"", ""target"": ""anchor:shelter_bed""},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""look_around"", ""duration"": 2},
    {""action"": ""play"", ""actor"": ""frank"", ""anim"": ""fix"", ""duration"": 5, ""loop"": true},
    {""action"": ""gesture"", ""actor"": ""frank"", ""gesture"": ""stretch"", ""duration"": 2},
    {""action"": ""walk_to"", ""actor"": ""frank"", ""target"": ""anchor:camp_fire"", ""timeout"": 20}
  ],
  ""outcomes"": [],
  ""cleanup"": [{""action"": ""face"", ""actor"": ""frank"", ""face"": ""neutral""}]
}",
        };
    }
}
