/*
 * Points the active Rhino viewport at given world positions and keeps no state between calls.
 * Every method except SetCameraFromIssue first looks up the active document and its active view.
 * It writes an error line and returns false when either is missing or Rhino throws, and it redraws
 * after changing the camera. SetCameraFromIssue builds a location from an issue's creator position
 * and passes it to SetCameraAndLookAt or SetCamera, depending on the target data the issue
 * carries.
 */
using System;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using SelvoTro.Services.REST;

namespace SelvoTro.Services;

/// <summary>
/// Positions the active Rhino viewport with exact world coordinates.
/// </summary>
public class CameraController
{
    // Fallback readout distance (world units). Only the direction of the
    // target matters for positioning.
    private const double DEFAULT_TARGET_DISTANCE = 100.0;

    /// <summary>
    /// The camera location is always the creator position, and the target is chosen from the issue
    /// position first, then the creator's forward vector, then +Y. For example, position (5,0,0)
    /// with forward (0,0,1) still aims at (5,0,0), and the forward vector is ignored.
    /// </summary>
    public bool SetCameraFromIssue(IssueResponseDto issue)
    {
        if (issue.CreatedUserPosition == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: Issue missing created_user_position");
            return false;
        }

        var location = new Point3d(
            issue.CreatedUserPosition.X,
            issue.CreatedUserPosition.Y,
            issue.CreatedUserPosition.Z);

        if (issue.Position != null)
        {
            var target = new Point3d(issue.Position.X, issue.Position.Y, issue.Position.Z);
            return SetCameraAndLookAt(location, target);
        }

        if (issue.CreatedUserForward != null)
        {
            var forward = new Vector3d(
                issue.CreatedUserForward.X,
                issue.CreatedUserForward.Y,
                issue.CreatedUserForward.Z);
            // The forward vector's length does not matter, because SetCamera unitizes it and puts
            // the target 100 units along it.
            return SetCamera(location, forward, DEFAULT_TARGET_DISTANCE);
        }

        RhinoApp.WriteLine("[CameraController] WARNING: Could not determine camera target, using default direction");
        return SetCamera(location, new Vector3d(0, 1, 0), DEFAULT_TARGET_DISTANCE);
    }

    /// <summary>
    /// Places the camera at location and aims it exactly at target, so the distance between them is
    /// kept as given rather than set to a default.
    /// </summary>
    public bool SetCameraAndLookAt(Point3d location, Point3d target)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active Rhino document");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active view");
            return false;
        }

        try
        {
            var viewport = view.ActiveViewport;

            // This direction is used only to choose the up vector, because the camera itself is
            // set from the two points. SetCameraLocations takes the target first and the camera
            // second.
            var direction = target - location;
            direction.Unitize();
            var up = new Vector3d(0, 0, 1);
            // 0.1 radians is about 5.7 degrees. For example, looking straight down along (0,0,-1)
            // gives an angle of 0 to -Z, so up becomes +Y, since a +Z up would be parallel to the
            // view.
            if (Math.Abs(Vector3d.VectorAngle(direction, new Vector3d(0, 0, 1))) < 0.1
                || Math.Abs(Vector3d.VectorAngle(direction, new Vector3d(0, 0, -1))) < 0.1)
            {
                up = new Vector3d(0, 1, 0);
            }

            // Exact location and target in one call.
            viewport.SetCameraLocations(target, location);
            viewport.CameraUp = up;

            view.Redraw();
            doc.Views.Redraw();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[CameraController] Error setting camera: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The target is location plus the unit direction times targetDistance. For example, location
    /// (0,0,0), direction (3,4,0) and distance 100 give the unit vector (0.6,0.8,0) and the target
    /// (60,80,0).
    /// </summary>
    public bool SetCamera(Point3d location, Vector3d direction, double targetDistance = DEFAULT_TARGET_DISTANCE)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active Rhino document");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active view");
            return false;
        }

        try
        {
            var viewport = view.ActiveViewport;

            // A near-zero vector cannot be unitized, so anything shorter than 0.001 is replaced by
            // +Y, which is already of unit length.
            if (direction.Length < 0.001)
            {
                RhinoApp.WriteLine("[CameraController] WARNING: Camera direction vector is too small, using default");
                direction = new Vector3d(0, 1, 0);
            }
            else
            {
                direction.Unitize();
            }

            var target = location + (direction * targetDistance);

            // The order matters here. The camera moves with its target dragged along, then the
            // target is set without moving the camera, and finally the direction is reapplied with
            // the target following.
            viewport.SetCameraLocation(location, true);
            viewport.SetCameraTarget(target, false);
            var up = new Vector3d(0, 0, 1);
            if (Math.Abs(Vector3d.VectorAngle(direction, new Vector3d(0, 0, 1))) < 0.1
                || Math.Abs(Vector3d.VectorAngle(direction, new Vector3d(0, 0, -1))) < 0.1)
            {
                up = new Vector3d(0, 1, 0);
            }
            viewport.SetCameraDirection(direction, true);
            viewport.CameraUp = up;

            view.Redraw();
            doc.Views.Redraw();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[CameraController] Error setting camera: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Both outputs are set before any check, so callers get defined values even when false is
    /// returned.
    /// </summary>
    public bool GetCurrentCamera(out Point3d position, out Vector3d direction)
    {
        position = Point3d.Origin;
        direction = new Vector3d(0, 1, 0);

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active Rhino document");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active view");
            return false;
        }

        try
        {
            var viewport = view.ActiveViewport;
            position = viewport.CameraLocation;
            direction = viewport.CameraDirection;
            direction.Unitize();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[CameraController] Error getting camera info: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only the target moves, and false keeps the camera where it is, so the view just turns toward
    /// target.
    /// </summary>
    public bool LookAt(Point3d target)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active Rhino document");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active view");
            return false;
        }

        try
        {
            view.ActiveViewport.SetCameraTarget(target, false);
            view.Redraw();
            doc.Views.Redraw();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[CameraController] Error setting camera target: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Looks at the box centre from above and from the +X, -Y side, then zooms to the box inflated
    /// by (zoomFactor - 1) times half the diagonal. For a 10×10×10 box the diagonal is about 17.32,
    /// so the camera sits at centre + (8.66, -8.66, 10.39), and the default 1.3 adds about 2.6 on
    /// each side.
    /// </summary>
    public bool ZoomToBoundingBox(BoundingBox bbox, double zoomFactor = 1.3)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active Rhino document");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view == null)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: No active view");
            return false;
        }

        if (!bbox.IsValid)
        {
            RhinoApp.WriteLine("[CameraController] ERROR: Invalid bounding box");
            return false;
        }

        try
        {
            var viewport = view.ActiveViewport;

            var center = bbox.Center;
            var diagonal = bbox.Diagonal.Length;

            var cameraDirection = new Vector3d(diagonal * 0.5, -diagonal * 0.5, diagonal * 0.6);
            var cameraLocation = center + cameraDirection;

            viewport.SetCameraLocations(center, cameraLocation);
            // For a box with a nonzero diagonal, the offset leans about 50 degrees from vertical,
            // so a fixed +Z up never lines up with the view.
            viewport.CameraUp = new Vector3d(0, 0, 1);

            var zoomBbox = bbox;
            zoomBbox.Inflate((zoomFactor - 1.0) * diagonal * 0.5);
            viewport.ZoomBoundingBox(zoomBbox);

            view.Redraw();
            doc.Views.Redraw();
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[CameraController] Error zooming to bounding box: {ex.Message}");
            return false;
        }
    }
}
