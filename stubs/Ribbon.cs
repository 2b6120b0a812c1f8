// A stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Ribbon, Autodesk.AutoCAD.Windows): not the host,
// only what the plug-in calls, and the host's own calls that create the palette set and load a workspace.
using System;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.Ribbon
{
    public static class RibbonServices
    {
        /// <summary>Null until the host creates the palette set.</summary>
        public static RibbonPaletteSet RibbonPaletteSet { get; private set; }

        public static event EventHandler RibbonPaletteSetCreated;

        /// <summary>The host's call: creates the palette set and raises RibbonPaletteSetCreated.</summary>
        public static RibbonPaletteSet CreateRibbonPaletteSet()
        {
            RibbonPaletteSet = new RibbonPaletteSet();
            RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
            return RibbonPaletteSet;
        }
    }

    public sealed class RibbonPaletteSet : PaletteSet
    {
        public RibbonControl RibbonControl { get; } = new RibbonControl();

        public event EventHandler Loaded;

        public event EventHandler WorkspaceLoaded;

        /// <summary>The host's call: loading a workspace raises Loaded and WorkspaceLoaded.</summary>
        public void LoadWorkspace()
        {
            Loaded?.Invoke(this, EventArgs.Empty);
            WorkspaceLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
    }
}
