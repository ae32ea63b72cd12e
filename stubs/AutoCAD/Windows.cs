// Stand-in for AutoCAD's managed API (Autodesk.Windows, the host's ribbon), written from the project's callers: the
// ribbon's tabs, panels and buttons as plain objects. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonItem
    {
        public string Id { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard
    }

    /// <summary>Its WPF-typed members live here only, so the rest of the ribbon loads without WPF.</summary>
    public class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public string Text { get; set; }
        public object ToolTip { get; set; }
        public bool IsToolTipEnabled { get; set; }
        public Uri HelpSource { get; set; }
        public ImageSource LargeImage { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public RibbonItemSize Size { get; set; }
    }
}
