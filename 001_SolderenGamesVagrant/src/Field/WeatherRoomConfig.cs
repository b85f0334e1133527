namespace Solderen.Games.Vagrant.Field;

// One sector's weather block: the five words at sector +0x98
// [WEATHER-STRUCT].  Inside the area the low and high values
// interpolate directly; outside it they sit 128 apart, the low
// value remembered on the controller as the centre.
public readonly record struct WeatherRoomConfig(
    int Type,
    int AreaX, int AreaZ, int AreaWidth, int AreaHeight,
    int IntensityLow, int IntensityHigh,
    int DirectionLow, int DirectionHigh,
    int PitchLow, int PitchHigh,
    int RateDirection = 0,
    int RateIntensity = 0,
    int RatePitch = 0);
