/*
 * WeatherLook turns each Weather value into intensities for cloud, darkness, rain, snow, wind,
 * fog, heat and lightning. Lerp blends two of these so a change can fade in. WeatherState records
 * the current and next weather by name, with the hours that time the change.
 */
namespace Castaway.Sim;

// Blend-ready weather intensities for presentation.
public struct WeatherLook
{
    public float Cloud, Dark, Rain, Snow, Wind, Fog, Heat, Lightning;

    /// <summary>
    /// Any value not listed maps to default, with every intensity at zero.
    /// </summary>
    public static WeatherLook Of(Weather w) => w switch
    {
        Weather.Sunny => new() { Cloud = 0.15f },
        Weather.Windy => new() { Cloud = 0.35f, Wind = 0.45f },
        Weather.LightRain => new() { Cloud = 0.7f, Dark = 0.25f, Rain = 0.35f, Wind = 0.2f },
        Weather.HeavyRain => new() { Cloud = 0.95f, Dark = 0.5f, Rain = 0.8f, Wind = 0.35f, Fog = 0.2f },
        Weather.Thunderstorm => new() { Cloud = 1f, Dark = 0.7f, Rain = 0.9f, Wind = 0.55f, Fog = 0.15f, Lightning = 0.12f },
        Weather.Fog => new() { Cloud = 0.5f, Dark = 0.15f, Fog = 0.85f },
        Weather.Heatwave => new() { Cloud = 0, Heat = 1f },
        Weather.Cyclone => new() { Cloud = 1f, Dark = 0.8f, Rain = 1f, Wind = 1f, Fog = 0.3f, Lightning = 0.05f },
        Weather.Snow => new() { Cloud = 0.85f, Dark = 0.2f, Snow = 0.8f, Wind = 0.15f, Fog = 0.25f },
        _ => default,
    };

    public static WeatherLook Lerp(WeatherLook a, WeatherLook b, float t)
    {
        // A plain linear mix with t unclamped: going from Sunny to Windy at t 0.5 gives Cloud 0.25
        // and Wind 0.225.
        float L(float x, float y, float u) => x + (y - x) * u;
        return new()
        {
            Cloud = L(a.Cloud, b.Cloud, t), Dark = L(a.Dark, b.Dark, t), Rain = L(a.Rain, b.Rain, t),
            Snow = L(a.Snow, b.Snow, t), Wind = L(a.Wind, b.Wind, t), Fog = L(a.Fog, b.Fog, t),
            Heat = L(a.Heat, b.Heat, t), Lightning = L(a.Lightning, b.Lightning, t),
        };
    }
}

/// <summary>Current and upcoming weather with the timing of the change.</summary>
public sealed class WeatherState
{
    public string Current { get; set; } = "sunny";
    public string? Next { get; set; }
    public double ChangeStartedHours { get; set; }
    public double SpellEndsHours { get; set; }
}
