// Stand-in for RhinoCommon's Rhino.Runtime.HostUtils (Rhino can't be had here).
namespace Rhino.Runtime;

public static class HostUtils
{
    public static bool RunningInDarkMode => false;
}
