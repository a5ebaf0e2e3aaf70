// Stand-in for RhinoCommon's Rhino.Display RhinoView and RhinoViewport, keeping a camera (Rhino can't be had here).
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoView
{
    public RhinoViewport ActiveViewport { get; } = new();

    public void Redraw() { }
}

/// <summary>
/// A perspective camera: an eye (location), the point it looks at (target) and an up vector.
/// The direction is always target − location.
/// </summary>
public class RhinoViewport
{
    /// <summary>Half the narrower field of view, used to fit a box in ZoomBoundingBox.</summary>
    public const double HalfFieldOfView = 20.0 * Math.PI / 180.0;

    public Point3d CameraLocation { get; private set; } = new(50, -100, 50);
    public Point3d CameraTarget { get; private set; } = Point3d.Origin;
    public Vector3d CameraDirection => CameraTarget - CameraLocation;
    public Vector3d CameraUp { get; set; } = new(0, 0, 1);

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
    {
        CameraTarget = targetLocation;
        CameraLocation = cameraLocation;
    }

    /// <summary>Moves the eye; with updateTargetLocation the target moves along, keeping the direction.</summary>
    public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
    {
        if (updateTargetLocation) CameraTarget = cameraLocation + CameraDirection;
        CameraLocation = cameraLocation;
    }

    /// <summary>
    /// Moves the target; with updateCameraLocation the eye moves by the same offset, keeping the
    /// direction, otherwise the eye stays where it is and the view turns toward the point.
    /// </summary>
    public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
    {
        if (updateCameraLocation) CameraLocation = targetLocation - CameraDirection;
        CameraTarget = targetLocation;
    }

    /// <summary>
    /// Turns the camera to <paramref name="direction"/> keeping the eye-target distance: with
    /// updateTargetLocation the eye stays and the target moves, otherwise the eye moves around the target.
    /// </summary>
    public void SetCameraDirection(Vector3d direction, bool updateTargetLocation)
    {
        var distance = CameraDirection.Length;
        if (!direction.Unitize()) return;
        if (distance <= 0) distance = 1;
        if (updateTargetLocation) CameraTarget = CameraLocation + direction * distance;
        else CameraLocation = CameraTarget - direction * distance;
    }

    /// <summary>
    /// Keeps the direction, aims at the box centre and backs the eye off until the box's bounding
    /// sphere fits in the field of view. False for an invalid box.
    /// </summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid) return false;
        var direction = CameraDirection;
        if (!direction.Unitize()) direction = new Vector3d(0, 1, 0);
        var radius = box.Diagonal.Length / 2;
        var distance = radius > 0 ? radius / Math.Sin(HalfFieldOfView) : Math.Max(CameraDirection.Length, 1.0);
        CameraTarget = box.Center;
        CameraLocation = box.Center - direction * distance;
        return true;
    }
}
