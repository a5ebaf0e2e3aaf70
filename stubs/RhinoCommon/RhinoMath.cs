// Stand-in for RhinoCommon's Rhino.UnitSystem and Rhino.RhinoMath.UnitScale (Rhino can't be had here).
namespace Rhino;

public enum UnitSystem
{
    None,
    Microns,
    Millimeters,
    Centimeters,
    Meters,
    Kilometers,
    Inches,
    Feet,
    Yards,
    Miles,
}

public static class RhinoMath
{
    /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units; 1 when either is None.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        if (from == UnitSystem.None || to == UnitSystem.None || from == to) return 1.0;
        return Meters(from) / Meters(to);
    }

    private static double Meters(UnitSystem unit) => unit switch
    {
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Meters => 1.0,
        UnitSystem.Kilometers => 1000.0,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, null),
    };
}
