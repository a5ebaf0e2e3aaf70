using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace SelvoTro.Services;

/// <summary>
/// A labelled text dot at every issue on a dedicated layer, so a client
/// opening the model can see where issues were reported. Orange while the
/// issue is open, green once it is solved.
/// </summary>
public static class IssueMarkers
{
    public const string LayerName = "IGLOO_ISSUES";

    /// <summary>Per-object user-string marking an issue dot.</summary>
    public const string IssueKey = "igloo:issue";

    /// <summary>One issue as the marker needs it, position in world mm. Uuid is
    /// used to match markers across updates (delete + re-add), Id shows on the label.</summary>
    public record IssueMarker(string Uuid, int Id, string Description, bool Solved,
                              double X, double Y, double Z)
    {
    }

    /// <summary>Factor converting millimetres to the document's model units.</summary>
    public static double MmToDocScale(RhinoDoc doc)
        => RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);

    /// <summary>Adds a marker per issue, replacing one already there (matched by uuid),
    /// and removes markers whose issue is not in the list when <paramref name="replaceAll"/>
    /// is set. Returns (added, removed).</summary>
    public static (int added, int removed) AddOrReplace(
        IEnumerable<IssueMarker> issues, bool replaceAll = false, bool zoom = false)
    {
        // Positions arrive in millimetres and are scaled once per call. For example, a document in
        // metres gives a scale of 0.001, so 2500 mm becomes 2.5.
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("no active Rhino document");
        var layer = EnsureLayer(doc);
        var scale = MmToDocScale(doc);
        // The snapshot is taken before adding, so the replaceAll sweep below only ever sees
        // pre-existing markers and never the ones just created.
        var existing = FindMarkers(doc);          // before any add

        int added = 0, removed = 0;
        var keep = new HashSet<string>(StringComparer.Ordinal);
        var bounds = BoundingBox.Empty;
        foreach (var issue in issues)
        {
            keep.Add(issue.Uuid);
            // Deleting and re-adding keeps exactly one marker per uuid. A duplicate uuid in the
            // input adds a second dot, because the snapshot is not updated inside the loop.
            if (existing.TryGetValue(issue.Uuid, out var old))
                // Marker already there: drop the stale one and add a new one.
                doc.Objects.Delete(old, quiet: true);
            var p = new Point3d(issue.X * scale, issue.Y * scale, issue.Z * scale);
            bounds.Union(p);

            var label = new TextDot(Label(issue), p)
            {
                FontHeight = 12,
            };
            var attrs = new ObjectAttributes
            {
                LayerIndex = layer,
                Name = $"Igloo Issue #{issue.Id}",
                ColorSource = ObjectColorSource.ColorFromObject,
                ObjectColor = issue.Solved ? SolvedColor : OpenColor,
            };
            // This user string is how FindMarkers recognises a dot as a marker. Without it, the
            // dot is invisible to Remove, Clear and replacement.
            attrs.SetUserString(IssueKey, issue.Uuid);
            attrs.SetUserString("igloo:issue_id", issue.Id.ToString());
            attrs.SetUserString("igloo:solved", issue.Solved ? "1" : "0");

            if (doc.Objects.AddTextDot(label, attrs) != Guid.Empty) added++;
        }
        if (replaceAll)
        {
            foreach (var (uuid, obj) in existing)
            {
                if (keep.Contains(uuid)) continue;
                if (doc.Objects.Delete(obj, quiet: true)) removed++;
            }
        }
        // Bounds stay invalid when the list is empty, which skips the zoom.
        if (zoom && bounds.IsValid) ZoomTo(doc, bounds, scale);
        doc.Views.Redraw();
        return (added, removed);
    }

    /// <summary>Zooms the active view to the given box, with a margin around it.</summary>
    private static void ZoomTo(RhinoDoc doc, BoundingBox bbox, double scale)
    {
        var view = doc.Views.ActiveView;
        if (view == null) return;
        // The margin is at least 1.5 m in model units, so a single marker, whose box has a zero
        // diagonal, still gets a usable view.
        var margin = Math.Max(bbox.Diagonal.Length * 0.25, 1500.0 * scale);
        bbox.Inflate(margin);
        view.ActiveViewport.ZoomBoundingBox(bbox);
        view.Redraw();
    }

    /// <summary>Removes markers for the given uuids.</summary>
    public static int Remove(IEnumerable<string> uuids)
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("no active Rhino document");
        var existing = FindMarkers(doc);
        int removed = 0;
        foreach (var uuid in uuids)
            if (existing.TryGetValue(uuid, out var obj)
                && doc.Objects.Delete(obj, quiet: true)) removed++;
        doc.Views.Redraw();
        return removed;
    }

    /// <summary>Uuids of every issue marker currently in the model.</summary>
    public static List<string> ListUuids()
    {
        var doc = RhinoDoc.ActiveDoc;
        return doc == null ? new() : FindMarkers(doc).Keys.ToList();
    }

    /// <summary>Deletes every marker on the markers layer. Returns how many were removed.</summary>
    public static int Clear()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return 0;
        int removed = 0;
        foreach (var obj in FindMarkers(doc).Values)
            if (doc.Objects.Delete(obj, quiet: true)) removed++;
        doc.Views.Redraw();
        return removed;
    }

    private static readonly Color OpenColor = Color.FromArgb(214, 106, 0); // orange
    private static readonly Color SolvedColor = Color.FromArgb(14, 159, 94); // greenish

    private static string Label(IssueMarker issue)
    {
        var desc = (issue.Description ?? string.Empty).Replace('\n', ' ').Trim();
        // Labels are kept short, for example 30 characters become 24 plus an ellipsis. Newlines
        // are flattened so the dot stays one line.
        if (desc.Length > 24) desc = desc[..24] + "…";
        var mark = issue.Solved ? "✓ " : "";
        return desc.Length == 0 ? $"{mark}#{issue.Id}" : $"{mark}#{issue.Id} {desc}";
    }

    private static int EnsureLayer(RhinoDoc doc)
    {
        // Looked up by full path, so only a top-level layer with this name is matched.
        var index = doc.Layers.FindByFullPath(LayerName, -1);
        if (index >= 0) return index;
        var layer = new Layer { Name = LayerName, Color = OpenColor };
        index = doc.Layers.Add(layer);
        if (index < 0) throw new InvalidOperationException($"could not create layer {LayerName}");
        return index;
    }

    private static Dictionary<string, RhinoObject> FindMarkers(RhinoDoc doc)
    {
        var map = new Dictionary<string, RhinoObject>();
        var layer = doc.Layers.FindByFullPath(LayerName, -1);
        if (layer < 0) return map;
        // Only dots on the markers layer that carry the issue key are matched. If two share a
        // uuid, the last one found wins the map entry.
        foreach (var obj in doc.Objects.FindByLayer(doc.Layers[layer]) ?? Array.Empty<RhinoObject>())
        {
            var uuid = obj.Attributes.GetUserString(IssueKey);
            if (!string.IsNullOrEmpty(uuid)) map[uuid] = obj;
        }
        return map;
    }

    /// <summary>
    /// Positions the viewport onto an issue: the marker as the target, the
    /// create-time viewpoint where one was captured (otherwise a point behind
    /// and a little above the marker). Everything in world mm, scaled to the model.
    /// </summary>
    public static void FocusCamera(Point3d positionMm, Point3d? cameraMm, Vector3d? forward)
    {
        // Scaled the same way as AddOrReplace, so the focused marker and its dot coincide.
        var scale = MmToDocScale(RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("no active Rhino document"));
        var position = new Point3d(positionMm.X * scale, positionMm.Y * scale, positionMm.Z * scale);

        Point3d location;
        if (cameraMm is { } cam)
        {
            location = new Point3d(cam.X * scale, cam.Y * scale, cam.Z * scale);
        }
        else
        {
            // No create-time view: behind and a little above the marker, so it is in frame.
            var back = (forward is { Length: > 1e-6 } f) ? -f : new Vector3d(-1.0, -1.0, 0.6);
            back.Unitize();
            location = position + back * (3000.0 * scale);
        }

        // Camera on the marker itself: fall back to the default offset.
        if (location.DistanceTo(position) < 1e-6)
            location = position + new Vector3d(-1.0, -1.0, 0.6) * (3000.0 * scale);

        // SetCameraAndLookAt reports failure only by returning false, so it is turned into an
        // exception here for callers.
        if (!new CameraController().SetCameraAndLookAt(location, position))
            throw new InvalidOperationException("no active view");
    }
}
