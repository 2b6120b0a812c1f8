// A stand-in for AutoCAD's managed API (Autodesk.Windows, the ribbon's model): not the host, only what
// the plug-in calls. Members that the host types with WPF types are object here, so that it loads
// where WPF does not run.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();

        public RibbonTab FindTab(string id)
        {
            return Tabs.FirstOrDefault(tab => tab.Id == id);
        }

        /// <summary>Finds a panel by its source's Id, in the active tab alone or in every tab.</summary>
        public RibbonPanel FindPanel(string id, bool searchActiveTabOnly)
        {
            return Tabs.Where(tab => tab.IsActive || !searchActiveTabOnly)
                .SelectMany(tab => tab.Panels)
                .FirstOrDefault(panel => panel.Source != null && panel.Source.Id == id);
        }
    }

    public class RibbonTab
    {
        private readonly List<string> aliases = new List<string>();

        public string Name { get; set; }

        public string Title { get; set; }

        public string Id { get; set; }

        public bool IsActive { get; set; }

        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();

        public Collection<string> GetAlias()
        {
            return new Collection<string>(aliases);
        }

        /// <summary>The host's call: gives the tab an alias.</summary>
        public void AddAlias(string alias)
        {
            aliases.Add(alias);
        }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public string Id { get; set; }

        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }

        public string Text { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonButton : RibbonItem
    {
        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        public object Image { get; set; }

        public object LargeImage { get; set; }

        public object Orientation { get; set; }

        public RibbonItemSize Size { get; set; }

        public ICommand CommandHandler { get; set; }

        public RibbonToolTip ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }

        public string Command { get; set; }

        public string Content { get; set; }

        public Uri HelpSource { get; set; }

        public string HelpTopic { get; set; }
    }

    public class RibbonLabel : RibbonItem
    {
    }

    public class RibbonRowPanel : RibbonItem
    {
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public class RibbonSeparator : RibbonItem
    {
    }
}
