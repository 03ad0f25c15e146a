using Godot;
using Castaway.Sim;
using static Castaway.Sim.Actions;



namespace Castaway.Game;

public enum Posture { Stand, Lie, Sit, Swim, Launch }
