/*
 * Settings root whose server settings start as a new instance.
 */
namespace SelvoTro.Services;

public class AppSettingsModel
{
    public ServerSettings ServerSettings { get; set; } = new();
}
