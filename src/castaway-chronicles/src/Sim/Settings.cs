using System.Text.Json;


namespace Castaway.Sim;
public enum LaunchMode { Windowed, Screensaver, Configure, Preview, Help }
public enum Rating { Family, Classic, AfterDark }
