namespace DralaLin.Core;

// What a warded fight's numbers are: how dense its wards are, how tough, how strikes wear them
// down, how they shatter, and the shell layers over them.
public sealed record WardRule(double Density, double Toughness,
    WardStrikes Strikes, WardShatter Shatter, WardLayers? Layers = null);
