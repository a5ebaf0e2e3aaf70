/*
 * Rhino plug-in entry point: the constructor publishes the instance through a static property, and
 * OnLoad logs a hint, closes any leftover toolbar file named SelvoTro and registers the NorviBex
 * panel type with Rhino before reporting success.
 */
using System;
using System.Runtime.InteropServices;
using SelvoTro.Services;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using SelvoTro.UI;

namespace SelvoTro
{
    [Guid("4E593B17-3E5A-4F98-BAB3-4E1C5D51A3E1")]
    public class SelvoTroPlugin : PlugIn
    {
        public static SelvoTroPlugin Instance { get; private set; }

        public SelvoTroPlugin()
        {
            // Rhino creates this object; storing it here makes it reachable through Instance from
            // static code.
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            PluginLog.Info("plugin loaded — run NorviBex to open the panel");
            // Runs before panel registration, and any exception inside it is only logged as a
            // warning, so loading still returns Success.
            CloseLegacyToolbar();
            Panels.RegisterPanel(this, typeof(NorviBexPanel), "NorviBex", null);
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Earlier builds melded an "SelvoTro" toolbar. Close (don't save) any leftover
        /// toolbar from a previous install.
        /// </summary>
        private static void CloseLegacyToolbar()
        {
            try
            {
                var files = RhinoApp.ToolbarFiles;
                // Iterates from the end, so the loop stays valid even if closing an entry removes
                // it from the collection.
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    var file = files[i];
                    if (!string.Equals(file.Name, "SelvoTro", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Passing false closes without saving; the result only changes the wording of
                    // the debug message.
                    bool closed = file.Close(false);
                    PluginLog.Debug($"legacy toolbar {(closed ? "closed" : "close failed")}: {file.Path}");
                }
            }
            catch (Exception ex) { PluginLog.Warn($"legacy toolbar close error: {ex.Message}"); }
        }

        protected override void OnShutdown()
        {
        }

        private void ExecuteDevCommand(object sender, EventArgs e)
        {
            RhinoApp.Idle -= ExecuteDevCommand;
            RhinoApp.RunScript("NorviBexDebug", false);
        }
    }
}
