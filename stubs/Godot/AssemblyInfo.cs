// Stand-in for the Godot engine: lets the host and the tests reach the stand-in's internal hooks.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("castaway-chronicles")]
[assembly: InternalsVisibleTo("Castaway.Tests")]
