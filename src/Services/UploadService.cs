using Rhino;
using SelvoTro.Services.REST;
using SelvoTro.Services.Rpc;

namespace SelvoTro.Services;

/// <summary>
/// Uploads the active Rhino document's saved file as a 3D model through the conversion API,
/// reporting progress to the panel as models.uploadProgress events.
/// </summary>
public sealed class UploadService
{
    public static UploadService Instance { get; } = new();

    /// <summary>The active document as the panel needs it to offer an upload. UI thread only.</summary>
    public static object DocumentInfo()
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("no active Rhino document");
        return new { name = doc.Name, path = doc.Path, modified = doc.Modified };
    }

    /// <summary>
    /// Sends the document's file on disk (start, presigned PUT, commit); model3dUuid null makes a
    /// new model. Returns the conversion job id and the file name.
    /// </summary>
    public async Task<(string jobId, string filename)> StartAsync(string requestId, string projectUuid, string? model3dUuid)
    {
        var path = RhinoDoc.ActiveDoc?.Path;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new RpcException("no_file", "save the document to a file before uploading it");

        var client = new ConversionsApiClient(ServerSettings.Instance);
        var progress = new Progress<double>(fraction =>
            HostEvents.Emit(HostEvents.ModelsUploadProgress, new { requestId, progress = fraction }));
        var (start, _) = await RpcHandlers.Api(token =>
            client.UploadAndCommitAsync(token, projectUuid, path, model3dUuid, progress));
        return (start.JobId, Path.GetFileName(path));
    }
}
