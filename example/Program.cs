// Does the host's part in loading and using the plug-in, through the stand-in for AutoCAD's managed API:
// HostExample <path of a part's GaltaVik.dll> [product language id, 1033 when absent]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

internal static class Program
{
    private static void Main(string[] args)
    {
        // The second argument sets the language id, and with no second argument it is 1033; a
        // non-numeric value makes int.Parse throw.
        SystemObjects.DynamicLinker.ProductLcid = args.Length > 1 ? int.Parse(args[1]) : 1033;
        // The drawing is opened before any plug-in exists, so its DocumentCreated event has no
        // plug-in handler yet; it stays the active drawing that buttons send to.
        Document drawing = Application.DocumentManager.Open("Drawing1.dwg");

        // Interfaces are abstract too, so only concrete implementers are kept;
        // Activator.CreateInstance needs each one to have a public parameterless constructor.
        List<IExtensionApplication> plugIns = Assembly.LoadFrom(args[0]).GetTypes()
            .Where(type => typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (IExtensionApplication)Activator.CreateInstance(type))
            .ToList();
        plugIns.ForEach(plugIn => plugIn.Initialize());

        // This comes after Initialize, so handlers a plug-in attached to RibbonPaletteSetCreated,
        // Loaded or WorkspaceLoaded run here and in LoadWorkspace.
        RibbonPaletteSet paletteSet = RibbonServices.CreateRibbonPaletteSet();
        // The tab and its alias are in Tabs before LoadWorkspace raises its events.
        RibbonTab addIns = new RibbonTab { Name = "Add-ins", Title = "Add-ins", Id = "ID_TabAddins" };
        addIns.AddAlias("ID_ADDINSTAB");
        paletteSet.RibbonControl.Tabs.Add(addIns);
        paletteSet.LoadWorkspace();

        List<RibbonButton> buttons = new List<RibbonButton>();
        foreach (RibbonTab tab in paletteSet.RibbonControl.Tabs)
        {
            Console.WriteLine($"Tab {tab.Id}: {tab.Title}");
            foreach (RibbonPanel panel in tab.Panels)
            {
                Console.WriteLine($"  Panel {panel.Source.Id}: {panel.Source.Title}");
                PrintItems(panel.Source.Items, "    ", buttons);
            }
        }

        foreach (RibbonButton button in buttons)
        {
            // Each handler gets its own button as the parameter, in the order PrintItems collected
            // them.
            button.CommandHandler.Execute(button);
        }

        Console.WriteLine($"{drawing.Name} received: {string.Join(" | ", drawing.SentStrings.Select(sent => $"\"{sent}\""))}");
        plugIns.ForEach(plugIn => plugIn.Terminate());
    }

    private static void PrintItems(IEnumerable<RibbonItem> items, string indent, List<RibbonButton> buttons)
    {
        foreach (RibbonItem item in items)
        {
            Console.WriteLine($"{indent}{item.GetType().Name} {item.Id}: {item.Text?.Replace("\n", " / ")}");
            if (item is RibbonButton button)
            {
                buttons.Add(button);
                RibbonToolTip toolTip = button.ToolTip;
                Console.WriteLine($"{indent}  ToolTip {toolTip?.Title} | {toolTip?.Command} | {toolTip?.HelpTopic}");
            }

            // Recursion indents each nested row by two more spaces and adds its buttons to the
            // same list, depth first.
            if (item is RibbonRowPanel row)
            {
                PrintItems(row.Items, indent + "  ", buttons);
            }
        }
    }
}
