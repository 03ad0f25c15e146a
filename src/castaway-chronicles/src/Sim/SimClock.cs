namespace Castaway.Sim;

public enum TimeOfDay { Morning, Afternoon, Evening, Night }
public enum Weather { Sunny, LightRain, HeavyRain, Thunderstorm, Windy, Fog, Heatwave, Cyclone, Snow }
