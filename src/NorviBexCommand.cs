/*
 * Defines the Rhino command which, when run, opens the panel registered under
 * NorviBexPanel.PanelId and always reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using SelvoTro.UI;

namespace SelvoTro
{
    /// <summary>Opens the NorviBex panel.</summary>
    public class NorviBexCommand : Command
    {
        public override string EnglishName => "NorviBex";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(NorviBexPanel.PanelId);
            return Result.Success;
        }
    }
}
