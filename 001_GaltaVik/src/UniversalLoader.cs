/*
 * Loads a native ARX module that matches the host's major version and the OS bitness, and adds a
 * ribbon panel whose three buttons send commands to the active document. On load, Initialize fills
 * a language-specific string table, builds the module and help-file paths, loads the module if the
 * file exists, and hooks document and ribbon events. The ribbon may not exist yet, so panel
 * creation is tried at once and again from the DocumentCreated and WorkspaceLoaded handlers.
 * InitializeRibbon checks for an existing panel or tab first, so these repeated calls add the
 * panel at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using RibbonSeparator = Autodesk.Windows.RibbonSeparator;
using RibbonTab = Autodesk.Windows.RibbonTab;
using RibbonControl = Autodesk.Windows.RibbonControl;
using RibbonPanel = Autodesk.Windows.RibbonPanel;
using RibbonPanelSource = Autodesk.Windows.RibbonPanelSource;
using RibbonToolTip = Autodesk.Windows.RibbonToolTip;
using RibbonButton = Autodesk.Windows.RibbonButton;
using RibbonItemSize = Autodesk.Windows.RibbonItemSize;
using RibbonLabel = Autodesk.Windows.RibbonLabel;
using RibbonRowPanel = Autodesk.Windows.RibbonRowPanel;
using RibbonRowBreak = Autodesk.Windows.RibbonRowBreak;
using GaltaVik.Properties;

namespace GaltaVik
{
    /// <summary>
    /// The host calls Initialize when it loads the assembly and Terminate when it unloads it; every
    /// field set up here starts in Initialize.
    /// </summary>
    public class UniversalLoader:IExtensionApplication
    {
        /// <summary>
        /// LoadLibrary and GetProcAddress let IsWow64Process be looked up at run time, so a missing
        /// export gives a null delegate instead of a load failure.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libraryName);
        // Gets the address of a function in a DLL
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);
         
        // Utility method to make using some p/invoke calls easier
        //Checking IntPtr.Size is a cheap way to determine if an app is running in 32-bit or 64-bit
        public static bool IsOS64Bit() {
            // An 8-byte IntPtr means a 64-bit process, which needs a 64-bit OS. With 4 bytes, the
            // OS is 64-bit only if the process runs under WOW64.
            if (IntPtr.Size == 8 || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()))
            {
                return true;
            }
            else
            {
                return false;
            } 
        } //eof IsOS64Bit

        /// <summary>
        /// Matches the signature of kernel32's IsWow64Process so the function pointer can be
        /// marshalled to a callable delegate.
        /// </summary>
        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, [Out] out bool isWow64Process);

        /// <summary>
        /// Returns null if kernel32 cannot be loaded or lacks the IsWow64Process export; the caller
        /// treats null as "not WOW64".
        /// </summary>
        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            IntPtr handle = LoadLibrary("kernel32");

            if (handle != IntPtr.Zero)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");

                if (fnPtr != IntPtr.Zero)
                {
                    // Wraps the raw export address in a managed delegate of the declared
                    // signature.
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }

            return null;
        }


        //32bitPID64bitSystem C# helper class
        private static bool Is32BitProcessOn64BitProcessor()
        {
            // Any lookup failure gives false, so IsOS64Bit then reports a 32-bit OS for a 32-bit
            // process.
            IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

            if( fnDelegate == null)
            {
                return false;
            }

            bool isWow64;
            // The function returns success in retVal and the WOW64 flag through the out parameter;
            // the flag counts only if the call succeeded.
            bool retVal = fnDelegate(Process.GetCurrentProcess().Handle, out isWow64);

            if (retVal == false)
            {
                return false;
            }

            return isWow64;
        } //eof Is32BitProcessOn64BitProcessor

        /// <summary>
        /// Maps numeric keys to UI text in one language, filled once in Initialize; GetString reads
        /// from it.
        /// </summary>
        private Dictionary<int, string> m_StringMap;
        private string m_RootPath;
        private string m_ArxModulePath;

        /// <summary>
        /// Base name used in the module file name, help file name, panel title and button captions.
        /// </summary>
        private const string m_AppBaseName = "SuperBoundary";

        /// <summary>
        /// Static ribbon control shared by all methods; it is set in Initialize or in
        /// onPalletCreated before InitializeRibbon uses it.
        /// </summary>
        private static RibbonControl CurrentRibbon;
        // Custom ribbon tab
        private const string TabName = "SuperBoundary";
        /// <summary>
        /// Ids used to find an existing tab or panel, so that the panel is not added twice, and by
        /// RibbonCommandHandler to tell the buttons apart.
        /// </summary>
        private const string TabId = "SBND_TAB_ID";
        // Id of new panel
        private const string PanelId = "ID_VALLEVEX_SBND";
        // Ribbon buttons id
        private const string Btn1Id = "SBND_BTN_ID1";
        private const string Btn2Id = "SBND_BTN_ID2";
        private const string Btn3Id = "SBND_BTN_ID3";

        /// <summary>
        /// True once CurrentRibbon holds the palette set's ribbon control; InitializeRibbon does
        /// nothing while it is false.
        /// </summary>
        private bool IsPalleteCreated;

        /// <summary>
        /// Full path of the help file, set in Initialize and used as the HelpSource of every button
        /// tooltip.
        /// </summary>
        public static string HelpFilePath;
        private static string TotalBoundaryHelpFileName;

        /// <summary>
        /// Returns the folder of this assembly's first module by cutting the path at its last
        /// backslash, e.g. "C:\a\b\x.dll" becomes "C:\a\b". If there is no backslash after index 0,
        /// the full path is returned unchanged.
        /// </summary>
        private string GetModulePath()
        {
            string location = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            // Scans backward from the end; index 0 is never checked.
            for (int I = location.Length - 1; I > 0; I--)
            {
                if (location[I] != '\\')
                {
                    continue;
                }

                location = location.Substring(0, I);
                break;
            }

            return location;
        }

        /// <summary>
        /// Missing keys return an empty string instead of throwing, so a string that was never
        /// added shows as blank text.
        /// </summary>
        private string GetString(int InpuIndex)
        {
            if (!m_StringMap.TryGetValue(InpuIndex, out string resultString))
            {
                resultString = "";
            }

            return resultString;
        }

        /// <summary>
        /// Order matters: the string table must exist before any paths or ribbon items are built,
        /// and HelpFilePath must be set before CreateRibbonPanel runs.
        /// </summary>
        public void Initialize()
        {
            int productLcid = SystemObjects.DynamicLinker.ProductLcid;
            m_StringMap = new Dictionary<int, string>();
            // LCID 1049 selects Russian text; every other product language gets English.
            if (productLcid == 1049)
            {
                m_StringMap.Add(0, string.Format("{0:S}-ru.chm", m_AppBaseName)); // chm name
                m_StringMap.Add(5, string.Format("{0:S} Сообщение", m_AppBaseName)); // Message                
                m_StringMap.Add(10, "Файл: \"%s1\" не найден."); // ALIB loading

                m_StringMap.Add(15, string.Format("{0:S} с легкостью создает полилинии или фигуры со сплошной заливкой из выбранного множества объектов", m_AppBaseName)); // Full description: 
                m_StringMap.Add(30, string.Format("Быстрый запуск приложения {0:S} в режиме \"Указать Точку\"", m_AppBaseName)); // Pick point button tooltip
                m_StringMap.Add(40, string.Format("Быстрый запуск приложения {0:S} в режиме \"Строить Всё\"", m_AppBaseName)); // Build all button tooltip

                m_StringMap.Add(100, "Режим Classic"); // TotalMode
                m_StringMap.Add(110, "Указать Точку"); // PickMode
                m_StringMap.Add(120, "Строить Всё"); // ALLMode

                // Keys 200 to 220 embed the mode names from keys 100 to 120 through GetString, so
                // those must be added first or the titles would get empty names.
                m_StringMap.Add(200, string.Format("{0:S}: \"{1:S}\"", m_AppBaseName, GetString(100))); // Мode0
                m_StringMap.Add(210, string.Format("{0:S}: Режим \"{1:S}\"", m_AppBaseName, GetString(110))); // Мode1
                m_StringMap.Add(220, string.Format("{0:S}: Режим \"{1:S}\"", m_AppBaseName, GetString(120))); // Мode2
            }
            else
            {
                m_StringMap.Add(0, string.Format("{0:S}-en.chm", m_AppBaseName)); // chm name
                m_StringMap.Add(5, string.Format("{0:S} Message", m_AppBaseName)); // Message
                m_StringMap.Add(10, "File: \"%s1\" is not found."); // ALIB loading

                m_StringMap.Add(15, string.Format("{0:S} app easily generates closed polylines or solid filled shapes from a set of selected objects", m_AppBaseName)); // Full description: 
                m_StringMap.Add(30, string.Format("Quick launch of the {0:S} app in the \"Pick Point\" mode", m_AppBaseName)); // Pick point button tooltip
                m_StringMap.Add(40, string.Format("Quick launch of the {0:S} app in the \"Build All\" mode", m_AppBaseName)); // Build all button tooltip

                m_StringMap.Add(100, "Classic Mode"); // TotalMode
                m_StringMap.Add(110, "Pick Point"); // PickMode
                m_StringMap.Add(120, "Build All"); // ALLMode

                m_StringMap.Add(200, string.Format("{0:S}: \"{1:S}\"", m_AppBaseName, GetString(100))); // Мode0
                m_StringMap.Add(210, string.Format("{0:S}: \"{1:S}\" Mode", m_AppBaseName, GetString(110))); // Мode1
                m_StringMap.Add(220, string.Format("{0:S}: \"{1:S}\" Mode", m_AppBaseName, GetString(120))); // Мode2
            }

            // Key 0 holds the help file name, which differs by language.
            TotalBoundaryHelpFileName = GetString(0);

            // Chooses the module suffix: "64" on a 64-bit OS, otherwise "86".
            string osBitness = "86";
            if (IsOS64Bit())
            {
                osBitness = "64";
            }

            m_RootPath = GetModulePath();
            // Builds a name such as root\SuperBoundary24X64.arx from the folder, base name, host
            // major version and bitness, so each host version and platform loads its own build.
            m_ArxModulePath = string.Format("{0:S}\\{1:S}{2:D}X{3:S}.arx", new object[] 
                                                 {
                                                     m_RootPath,
                                                     m_AppBaseName,
                                                     Application.Version.Major,
                                                     osBitness
                                                 });
            // Joins the module folder and the language-specific help file name.
            HelpFilePath = string.Format("{0:S}\\{1:S}", m_RootPath, TotalBoundaryHelpFileName );

            // If the module is missing, a warning is shown and loading continues, so the ribbon is
            // still built even though its commands may not be defined.
            if (File.Exists(m_ArxModulePath))
            {
                SystemObjects.DynamicLinker.LoadModule(m_ArxModulePath, false, false);
            }
            else
            {
                // Replaces the %s1 placeholder in the message template with the path that was
                // tried.
                string errorMessageText =  GetString(10).Replace("%s1", m_ArxModulePath);
                MessageBox.Show(errorMessageText, GetString(5), MessageBoxButton.OK, MessageBoxImage.Warning); 
            }

            // New documents trigger another ribbon attempt, for hosts where the ribbon becomes
            // usable only after the first drawing opens.
            DocumentCollection documentManager = Application.DocumentManager;
            if (documentManager != null)
            {
                documentManager.DocumentCreated += onDocumentCreated;
            }

            // Reading the palette set's ribbon control can throw if the palette set is not created
            // yet; any exception leads to waiting for RibbonPaletteSetCreated.
            try
            {
                // WorkspaceLoaded is hooked as well, so the panel is added again on a workspace
                // change if it is no longer found.
                UniversalLoader.CurrentRibbon = RibbonServices.RibbonPaletteSet.RibbonControl;
                RibbonServices.RibbonPaletteSet.WorkspaceLoaded += this.RibbonLoaded;
                IsPalleteCreated = true;

                InitializeRibbon();
            }
            catch (System.Exception)
            {
                // IsPalleteCreated stays false until onPalletCreated sets CurrentRibbon, so
                // InitializeRibbon calls before then do nothing.
                RibbonServices.RibbonPaletteSetCreated += this.onPalletCreated;
                IsPalleteCreated = false;
            }
        }

        /// <summary>
        /// Nothing is released on unload; the event subscriptions made in Initialize are left in
        /// place.
        /// </summary>
        public void Terminate()
        {
            return;
        }

        /// <summary>
        /// Tries the ribbon again when a document is created.
        /// </summary>
        private void onDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            // Only for the first open document (count of one or less); later documents return,
            // since the panel only has to be added once.
            if (Application.DocumentManager.Count <= 1)
            {
                InitializeRibbon();
            }
        }

        /// <summary>
        /// Shared by all three buttons; the button instance passed as the parameter picks which
        /// command runs.
        /// </summary>
        public class RibbonCommandHandler : ICommand
        {
            //// Методы исполнения RibbonCommandHandler
            public bool CanExecute(object parameter)
            {
                return true;
            }
            
        public event EventHandler CanExecuteChanged;

            /// <summary>
            /// Does nothing for any parameter that is not a RibbonButton, or for a button whose Id
            /// matches none of the three.
            /// </summary>
            public void Execute(object parameter)
            {
                if (!(parameter is RibbonButton))
                {
                    return;
                }

                RibbonButton button = parameter as RibbonButton;
                // The trailing space in each command string ends the input, so the command starts
                // without further typing.
                if (button.Id == Btn1Id)
                {
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND ", true, false, true);
                }

                if (button.Id == Btn2Id)
                {
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND_PICK ", true, false, true);
                }

                if (button.Id == Btn3Id)
                {
                    Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND_ALL ", true, false, true);
                }
            }
        }

        /// <summary>
        /// Converts System.Drawing bitmaps to WPF BitmapImage objects, the image type the ribbon
        /// buttons take.
        /// </summary>
        public class Images
        {
            /// <summary>
            /// The image is encoded as PNG into a memory stream, and the BitmapImage reads that
            /// stream between BeginInit and EndInit.
            /// </summary>
            public static BitmapImage getBitmap(System.Drawing.Bitmap image)
            {
                MemoryStream stream = new MemoryStream();
                image.Save(stream, ImageFormat.Png);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                return bitmap;
            }
        }

        /// <summary>
        /// Adds the panel to the tab with the ID_ADDINSTAB alias if one exists, or else to a new
        /// inactive tab of its own. Both branches check their Id first, so repeated calls are
        /// harmless.
        /// </summary>
        public void InitializeRibbon()
        {
            if (IsPalleteCreated)
            {
                // Alias lookup finds a tab by alias instead of by its Id.
                RibbonTab addinsTab = GetRibbonTab("ID_ADDINSTAB");
                if (addinsTab != null)
                {
                    if (UniversalLoader.CurrentRibbon.FindPanel(PanelId, false) == null)
                    {
                        addinsTab.Panels.Add(this.CreateRibbonPanel());
                    }
                }
                else if (UniversalLoader.CurrentRibbon.FindTab(TabId) == null)
                {
                    // The new tab is added inactive so that adding it does not switch the user's
                    // current ribbon tab.
                    RibbonTab newTab = new RibbonTab();
                    newTab.Title = TabName;
                    newTab.Id = TabId;
                    newTab.Panels.Add(this.CreateRibbonPanel());
                    newTab.IsActive = false;
                    UniversalLoader.CurrentRibbon.Tabs.Add(newTab);
                }
            }
        }

        /// <summary>
        /// Returns the first tab with a non-empty Name that has an alias equal to the argument,
        /// ignoring case through ToUpper; returns null if none matches.
        /// </summary>
        private RibbonTab GetRibbonTab(string Alias)
        {
            foreach (var ribbonTab in CurrentRibbon.Tabs)
            {
                // Tabs with an empty Name are skipped; so are tabs whose alias collection is null.
                if (ribbonTab.Name == string.Empty) continue;
                Collection<string> aliases = ribbonTab.GetAlias();
                if (aliases == null) continue;
                foreach (var value in aliases)
                {
                    if (value.ToUpper() == Alias.ToUpper()) return ribbonTab;
                }
            }

            return null;
        }

        /// <summary>
        /// Layout: a large main button, a separator, then a row panel with the pick and build-all
        /// buttons on separate rows and a blank label on a third row.
        /// </summary>
        private RibbonPanel CreateRibbonPanel()
        {
            // Create RibbonPanelSource
            RibbonPanelSource panelSource = new RibbonPanelSource();
            panelSource.Title = m_AppBaseName;

            // Create RibbonPanel
            RibbonPanel newPanel = new RibbonPanel();
            newPanel.Source = panelSource;
            panelSource.Id = PanelId;

            // Needs HelpFilePath set by Initialize; all three tooltips share this Uri and differ
            // only by HelpTopic.
            Uri uriHelpFile = new Uri(HelpFilePath);

            // ENTER + PICK BUTTON DIVIDER + BUILD ALL BUTTON + PICK + BUILD ALL DIVIDER

            // Enter
            RibbonButton mainButton = new RibbonButton();
            mainButton.Id = Btn1Id;
            // The line break splits the caption across two lines of the large vertical button.
            mainButton.Text = string.Format("{0:S}\n{1:S}", m_AppBaseName, GetString(100)); // Main mode
            mainButton.ShowText = true;
            mainButton.ShowImage = true;
            mainButton.Image = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndmain16);
            mainButton.LargeImage = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndmain32);
            mainButton.Orientation = Orientation.Vertical;
            mainButton.Size = RibbonItemSize.Large;
            mainButton.CommandHandler = new RibbonCommandHandler();
            RibbonToolTip toolTip0 = new RibbonToolTip();
            // Tooltip titles and contents come from keys 200 to 220 and 15, 30 and 40 of the
            // string table, so they follow the language chosen in Initialize.
            toolTip0.Title = GetString(200); //  MODE0
            toolTip0.Command = "SBND";
            toolTip0.Content = GetString(15); // Full description: 
            toolTip0.HelpSource = uriHelpFile;
            toolTip0.HelpTopic = "help_sbnd_cmd";
            mainButton.ToolTip = toolTip0;


            RibbonButton ptButton = new RibbonButton();
            ptButton.Id = Btn2Id;
            ptButton.Text = GetString(110); // Пick mode
            ptButton.ShowText = true;
            ptButton.ShowImage = true;
            ptButton.Image = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndpick16);
            ptButton.LargeImage = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndpick32);
            ptButton.CommandHandler = new RibbonCommandHandler();
            RibbonToolTip toolTip1 = new RibbonToolTip();
            toolTip1.Title = GetString(210); //  MODE1
            toolTip1.Command = "SBND_PICK";
            toolTip1.Content = GetString(30); // Pick point button tooltip
            toolTip1.HelpSource = uriHelpFile;
            toolTip1.HelpTopic = "help_pick_cmd";
            ptButton.ToolTip = toolTip1;


            RibbonButton allButton = new RibbonButton();
            allButton.Id = Btn3Id;
            allButton.Text = GetString(120);  // All mode
            allButton.ShowText = true;
            allButton.ShowImage = true;
            allButton.Image = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndall16);
            allButton.LargeImage = UniversalLoader.Images.getBitmap(GaltaVik.Properties.Resources.sbndall32);
            allButton.CommandHandler = new RibbonCommandHandler();
            RibbonToolTip toolTip2 = new RibbonToolTip();
            toolTip2.Title = GetString(220); //  MODE2
            toolTip2.Command = "SBND_ALL";
            toolTip2.Content = GetString(40); // Bulid all button tooltip
            toolTip2.HelpSource = uriHelpFile;
            toolTip2.HelpTopic = "help_all_cmd";
            allButton.ToolTip = toolTip2;

            // A label with a single space fills a third row.
            var BlankLabel = new RibbonLabel();
            BlankLabel.Text = " ";

            // Row breaks put each item of the row panel on its own row.
            var rowPanel = new RibbonRowPanel();
            rowPanel.Items.Add(ptButton);
            rowPanel.Items.Add(new RibbonRowBreak());
            rowPanel.Items.Add(allButton);
            rowPanel.Items.Add(new RibbonRowBreak());
            rowPanel.Items.Add(BlankLabel);

            // Add Items to PanelSource.Items
            panelSource.Items.Add(mainButton);
            // Separator between the large main button and the stacked row panel.
            panelSource.Items.Add(new Autodesk.Windows.RibbonSeparator());
            panelSource.Items.Add(rowPanel);
            return newPanel;

        }

        /// <summary>
        /// Runs on each WorkspaceLoaded; repeats are harmless because InitializeRibbon checks for
        /// an existing panel or tab.
        /// </summary>
        private void RibbonLoaded(object sender, EventArgs e)
        {
            InitializeRibbon();
        }

        /// <summary>
        /// Handles the palette set appearing after Initialize failed to reach it. It only records
        /// the ribbon and hooks WorkspaceLoaded; the panel is added by a later WorkspaceLoaded or
        /// DocumentCreated call.
        /// </summary>
        private void onPalletCreated(object sender, EventArgs e)
        {
            // If the ribbon was already captured in Initialize, it is not captured again, which
            // avoids hooking WorkspaceLoaded twice.
            if (!IsPalleteCreated)
            {
                UniversalLoader.CurrentRibbon = RibbonServices.RibbonPaletteSet.RibbonControl;
                RibbonServices.RibbonPaletteSet.WorkspaceLoaded += this.RibbonLoaded;
            }

            // From here on, InitializeRibbon stops returning early.
            IsPalleteCreated = true;
        }
    }
}
