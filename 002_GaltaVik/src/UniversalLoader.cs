/*
 * Serves as the AutoCAD extension entry point. It chooses localized strings from the product
 * locale, loads a native ARX module next to this assembly, and builds a ribbon panel whose three
 * buttons send SBND commands to the active drawing. The ribbon may not exist yet when Initialize
 * runs. In that case, a palette-set-created handler hooks the palette's Loaded event, and
 * InitializeRibbon runs from there. The shared IsPalleteCreated flag and static CurrentRibbon tie
 * these paths together. InitializeRibbon is reached from Initialize, Loaded and the first
 * document's creation, and it checks for an existing panel or tab so repeated calls add nothing
 * twice.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.ApplicationServices.Core;

using Image = System.Drawing.Image;
using Win = Autodesk.Windows;
using Drw = System.Drawing;

namespace GaltaVik
{
    public class UniversalLoader : IExtensionApplication
    {
        /// <summary>
        /// The base name is used in the ARX file name, the help file name, the button caption and
        /// most localized strings.
        /// </summary>
        const string m_AppBaseName = "SuperBoundary";
        const string TabName = "SuperBoundary";
        /// <summary>
        /// The tab, panel and button IDs are looked up to detect an existing panel or tab, and the
        /// command handler matches the button IDs to choose the command.
        /// </summary>
        const string TabId = "SBND_TAB_ID";
        const string PanelId = "ID_VALLEVEX_SBND";
        const string Btn1Id = "SBND_BTN_ID1";
        const string Btn2Id = "SBND_BTN_ID2";
        const string Btn3Id = "SBND_BTN_ID3";
        /// <summary>
        /// Holds localized texts keyed by fixed numeric IDs, filled once in Initialize. Examples
        /// are 0 for the help file name, 5 for the message box title and 10 for the missing-file
        /// message.
        /// </summary>
        Dictionary<int, string> m_StringMap;

        string m_RootPath;

        string m_ArxModulePath;
        
        /// <summary>
        /// Kept static so the nested handlers and later events reach the same ribbon control that
        /// Initialize or onPalletCreated obtained.
        /// </summary>
        static Win.RibbonControl CurrentRibbon;
        /// <summary>
        /// InitializeRibbon does nothing until this is true, which happens once the ribbon palette
        /// set has been obtained.
        /// </summary>
        bool IsPalleteCreated = false;

        public static string HelpFilePath;

        static string TotalBoundaryHelpFileName;

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string libraryName);
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);

        /// <summary>
        /// A 64-bit process implies a 64-bit OS. A 32-bit process counts as 64-bit only when it
        /// runs under WOW64.
        /// </summary>
        public static bool IsOS64Bit()
        {
            if (IntPtr.Size == 8 || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves IsWow64Process at run time from kernel32 and returns null if the library or the
        /// export cannot be found.
        /// </summary>
        private static IsWow64ProcessDelegate GetIsWow64ProcessDelegate()
        {
            IntPtr handle = LoadLibrary("kernel32");

            if (handle != IntPtr.Zero)
            {
                IntPtr fnPtr = GetProcAddress(handle, "IsWow64Process");

                if (fnPtr != IntPtr.Zero)
                {
                    return (IsWow64ProcessDelegate)Marshal.GetDelegateForFunctionPointer(fnPtr, typeof(IsWow64ProcessDelegate));
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false when the function is unavailable or the call reports failure; otherwise it
        /// returns the WOW64 flag for the current process.
        /// </summary>
        private static bool Is32BitProcessOn64BitProcessor()
        {
            IsWow64ProcessDelegate fnDelegate = GetIsWow64ProcessDelegate();

            if (fnDelegate == null)
            {
                return false;
            }

            bool isWow64;
            bool retVal = fnDelegate(Process.GetCurrentProcess().Handle, out isWow64);

            if (retVal == false)
            {
                return false;
            }

            return isWow64;
        }

        private delegate bool IsWow64ProcessDelegate([In] IntPtr handle, [Out] out bool isWow64Process);

        /// <summary>
        /// Returns the directory of this assembly's first module by cutting at the last backslash.
        /// For example, C:\Apps\SB\GaltaVik.dll gives C:\Apps\SB. A path with no backslash after
        /// index 0 comes back unchanged.
        /// </summary>
        string GetModulePath()
        {
            string ModulePath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            for (int i = ModulePath.Length - 1; i > 0; i--)
            {
                if (ModulePath[i] == '\\')
                {
                    ModulePath = ModulePath.Substring(0, i);
                    break;
                }
            }
            return ModulePath;
        }

        /// <summary>
        /// An ID that is not in the map yields an empty string rather than an exception.
        /// </summary>
        string GetString(int InpuIndex)
        {
            string rvString;
            if (!m_StringMap.TryGetValue(InpuIndex, out rvString))
            {
                rvString = "";
            }

            return rvString;
        }

        public void Initialize()
        {
            // The product LCID decides the language of every ribbon text and message, and the
            // chosen help file.
            int language_id = SystemObjects.DynamicLinker.ProductLcid;

            m_StringMap = new Dictionary<int, string>();
            switch (language_id)
            {
                // This is the Russian locale ID, and every string in this branch is Russian; any
                // other locale falls to the English default.
                case 0x0419:
                    m_StringMap.Add(0, string.Format("{0:S}-ru.chm", m_AppBaseName));
                    m_StringMap.Add(5, string.Format("{0:S} Сообщение", m_AppBaseName));
                    // The %s1 placeholder is filled with string.Replace at the missing-file
                    // warning, not with string.Format.
                    m_StringMap.Add(10, "Файл: \"%s1\" не найден.");
                    m_StringMap.Add(15, string.Format("{0:S} с легкостью создает полилинии или фигуры со сплошной заливкой из выбранного множества объектов", m_AppBaseName));
                    m_StringMap.Add(30, string.Format("Быстрый запуск приложения {0:S} в режиме \"Указать Точку\"", m_AppBaseName));
                    m_StringMap.Add(40, string.Format("Быстрый запуск приложения {0:S} в режиме \"Строить Всё\"", m_AppBaseName));
                    m_StringMap.Add(100, "Режим Classic");
                    m_StringMap.Add(110, "Указать Точку");
                    m_StringMap.Add(120, "Строить Всё");
                    // Entries 200 to 220 embed entries 100 to 120 through GetString, so those must
                    // already be in the map; otherwise the titles would contain empty text.
                    m_StringMap.Add(200, string.Format("{0:S}: \"{1:S}\"", m_AppBaseName, GetString(100)));
                    m_StringMap.Add(210, string.Format("{0:S}: Режим \"{1:S}\"", m_AppBaseName, GetString(110)));
                    m_StringMap.Add(220, string.Format("{0:S}: Режим \"{1:S}\"", m_AppBaseName, GetString(120)));
                    break;
                default:
                    m_StringMap.Add(0, string.Format("{0:S}-en.chm", m_AppBaseName));
                    m_StringMap.Add(5, string.Format("{0:S} Message", m_AppBaseName));
                    m_StringMap.Add(10, "File: \"%s1\" is not found.");
                    m_StringMap.Add(15, string.Format("{0:S} app easily generates closed polylines or solid filled shapes from a set of selected objects", m_AppBaseName));
                    m_StringMap.Add(30, string.Format("Quick launch of the {0:S} app in the \"Pick Point\" mode", m_AppBaseName));
                    m_StringMap.Add(40, string.Format("Quick launch of the {0:S} app in the \"Build All\" mode", m_AppBaseName));
                    m_StringMap.Add(100, "Classic Mode");
                    m_StringMap.Add(110, "Pick Point");
                    m_StringMap.Add(120, "Build All");
                    m_StringMap.Add(200, string.Format("{0:S}: \"{1:S}\"", m_AppBaseName, GetString(100)));
                    m_StringMap.Add(210, string.Format("{0:S}: \"{1:S}\" Mode", m_AppBaseName, GetString(110)));
                    m_StringMap.Add(220, string.Format("{0:S}: \"{1:S}\" Mode", m_AppBaseName, GetString(120)));
                    break;
            }
            

            // The help file name is kept in a static field so HelpFilePath can be built from it
            // below.
            TotalBoundaryHelpFileName = GetString(0);

            string osBitness = "86";
            if (IsOS64Bit())
            {
                osBitness = "64";
            }

            m_RootPath = GetModulePath();

            // Builds the name from the AutoCAD major version and bitness. For example, major
            // version 24 on a 64-bit OS gives <root>\SuperBoundary24X64.arx.
            m_ArxModulePath = string.Format("{0:S}\\{1:S}{2:D}X{3:S}.arx", m_RootPath, m_AppBaseName, Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major, osBitness);
            HelpFilePath = string.Format("{0:S}\\{1:S}", m_RootPath, TotalBoundaryHelpFileName);

            // A missing ARX only produces a warning; Initialize still goes on to register events
            // and set up the ribbon.
            if (System.IO.File.Exists(m_ArxModulePath))
            {
                SystemObjects.DynamicLinker.LoadModule(m_ArxModulePath, false, false);
            }
            else
            {
                string ErrorMessageText = GetString(10).Replace("%s1", m_ArxModulePath);
                System.Windows.MessageBox.Show(ErrorMessageText, GetString(5), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);

            }

            DocumentCollection documentManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            if(documentManager !=null)
            { 
                // When a new document is created and the open count is at most one, the ribbon is
                // rebuilt through onDocumentCreated.
                documentManager.DocumentCreated += new DocumentCollectionEventHandler(onDocumentCreated);
            }
            // If reading the ribbon palette set or building the ribbon throws, setup is deferred
            // to the RibbonPaletteSetCreated event instead.
            try
            {
                CurrentRibbon = RibbonServices.RibbonPaletteSet.RibbonControl;
                var paletteSet = RibbonServices.RibbonPaletteSet;

                paletteSet.Loaded += RibbonLoaded;
                IsPalleteCreated = true;

                InitializeRibbon();
            }
            catch (System.Exception){
                RibbonServices.RibbonPaletteSetCreated += new EventHandler(onPalletCreated);
                IsPalleteCreated = false;
            }
        }
        
        public void Terminate() { }

        void onDocumentCreated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            // Acts only when at most one document is open, so later documents do not retrigger
            // ribbon setup.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count <= 1 )
            {
                InitializeRibbon();
            }
        }

        /// <summary>
        /// The panel goes on the Add-ins tab when it exists, unless a panel with PanelId is already
        /// present. Otherwise a separate inactive SuperBoundary tab is created, but only when no
        /// tab with TabId exists yet.
        /// </summary>
        public void InitializeRibbon()
        {
            if (IsPalleteCreated)
            {
                Win.RibbonTab addinsTab = GetRibbonTab("ID_ADDINSTAB");
                if (addinsTab != null)
                {
                    if (CurrentRibbon.FindPanel(PanelId, false) == null)
                        addinsTab.Panels.Add(CreateRibbonPanel());
                }
                else
                {
                    Win.RibbonTab SbndTab = CurrentRibbon.FindTab(TabId);
                    if (SbndTab == null)
                    {
                        Win.RibbonTab newTab = new Win.RibbonTab();
                        newTab.Title = TabName;
                        newTab.Id = TabId;
                        newTab.Panels.Add(CreateRibbonPanel());
                        newTab.IsActive = false;
                        CurrentRibbon.Tabs.Add(newTab);
                    }
                }
            }
        }

        /// <summary>
        /// Finds a tab by comparing each alias to the given one without regard to case, and skips
        /// tabs with an empty Name. It returns null when nothing matches.
        /// </summary>
        Win.RibbonTab GetRibbonTab(string Alias)
        {
            foreach (Win.RibbonTab tb in CurrentRibbon.Tabs)
            {
                if (tb.Name != string.Empty)
                {
                    System.Collections.ObjectModel.Collection<string> aliases = tb.GetAlias();
                    if (aliases != null)
                    {
                        foreach (string al in aliases)
                        {
                            if (al.ToUpper() == Alias.ToUpper())
                            {
                                return tb;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lays out a large main button, a separator, and a row panel holding the Pick Point and
        /// Build All buttons with a blank label beneath them. HelpFilePath must already be set by
        /// Initialize, because new Uri needs an absolute path.
        /// </summary>
        Win.RibbonPanel CreateRibbonPanel()
        {
            Win.RibbonPanelSource rps = new Win.RibbonPanelSource();
            rps.Title = TabName;
            Win.RibbonPanel newPanel = new Win.RibbonPanel();
            newPanel.Source = rps;
            rps.Id = PanelId;
            Uri helpFile = new Uri(HelpFilePath);

            Win.RibbonButton mainButton = new Win.RibbonButton();
            mainButton.Id = Btn1Id;
            mainButton.Text = string.Format("{0:S}\n{1:S}", m_AppBaseName, GetString(100));
            mainButton.ShowText = true;
            mainButton.ShowImage = true;
            mainButton.Image = Images.getBitmap(Properties.Resources.sbndmain16);
            mainButton.LargeImage = Images.getBitmap(Properties.Resources.sbndmain32);
            mainButton.Orientation = System.Windows.Controls.Orientation.Vertical;
            mainButton.Size = Win.RibbonItemSize.Large;
            // Each button gets its own handler instance, and the handler uses the button Id to
            // decide which command to send.
            mainButton.CommandHandler = new RibbonCommandHandler();

            Win.RibbonToolTip tooltip1 = new Win.RibbonToolTip();
            tooltip1.Title = GetString(200);
            // The tooltip Command names are display text for the tooltip; the command that
            // actually runs comes from the handler.
            tooltip1.Command = "SBND";
            tooltip1.Content = GetString(15);
            tooltip1.HelpSource = helpFile;
            tooltip1.HelpTopic = "help_sbnd_cmd";
            mainButton.ToolTip = tooltip1;

            Win.RibbonButton rowButton1 = new Win.RibbonButton();
            rowButton1.Id = Btn2Id;
            rowButton1.Text = GetString(110);
            rowButton1.ShowText = true;
            rowButton1.ShowImage = true;
            rowButton1.Image = Images.getBitmap(Properties.Resources.sbndpick16);
            rowButton1.LargeImage = Images.getBitmap(Properties.Resources.sbndpick32);
            rowButton1.CommandHandler = new RibbonCommandHandler();

            Win.RibbonToolTip tooltip2 = new Win.RibbonToolTip();
            tooltip2.Title = GetString(210);
            tooltip2.Command = "SBND_PICK";
            tooltip2.Content = GetString(30);
            tooltip2.HelpSource = helpFile;
            tooltip2.HelpTopic = "help_pick_cmd";
            rowButton1.ToolTip = tooltip2;

            Win.RibbonButton rowButton2 = new Win.RibbonButton();
            rowButton2.Id = Btn3Id;
            rowButton2.Text = GetString(120);
            rowButton2.ShowText = true;
            rowButton2.ShowImage = true;
            rowButton2.Image = Images.getBitmap(Properties.Resources.sbndall16);
            rowButton2.LargeImage = Images.getBitmap(Properties.Resources.sbndall32);
            rowButton2.CommandHandler = new RibbonCommandHandler();

            Win.RibbonToolTip tooltip3 = new Win.RibbonToolTip();
            tooltip3.Title = GetString(220);
            tooltip3.Command = "SBND_ALL";
            tooltip3.Content = GetString(40);
            tooltip3.HelpSource = helpFile;
            tooltip3.HelpTopic = "help_all_cmd";
            rowButton2.ToolTip = tooltip3;

           // The single-space label fills a third row under the two stacked buttons.
           Win.RibbonLabel space = new Win.RibbonLabel();
            space.Text = " ";

            Win.RibbonRowPanel rowPanel = new Win.RibbonRowPanel();
            rowPanel.Items.Add(rowButton1);
            rowPanel.Items.Add(new Win.RibbonRowBreak());
            rowPanel.Items.Add(rowButton2);
            rowPanel.Items.Add(new Win.RibbonRowBreak());
            rowPanel.Items.Add(space);

            rps.Items.Add(mainButton);
            rps.Items.Add(new Win.RibbonSeparator());
            rps.Items.Add(rowPanel);

            return newPanel;
        }

        /// <summary>
        /// Fires when the ribbon palette set finishes loading, which covers the case where the
        /// ribbon became available only after Initialize.
        /// </summary>
        void RibbonLoaded(object sender, EventArgs e)
        {
            InitializeRibbon();
        }

        /// <summary>
        /// Runs when Initialize could not reach the ribbon. It captures the ribbon control, waits
        /// for Loaded to build the panel, and then marks the palette as available.
        /// </summary>
        void onPalletCreated(object sender, EventArgs e)
        {
            if (IsPalleteCreated == false)
            {
                CurrentRibbon = RibbonServices.RibbonPaletteSet.RibbonControl;
                var paletteSet = RibbonServices.RibbonPaletteSet;

                paletteSet.Loaded += RibbonLoaded;
            }
            IsPalleteCreated = true;
        }

        public class Images
        {
            /// <summary>
            /// Encodes the GDI+ bitmap as PNG into a memory stream and decodes that stream into a
            /// WPF BitmapImage, the image type ribbon buttons take.
            /// </summary>
            public static BitmapImage getBitmap(Drw.Bitmap image)
            {
                MemoryStream ms = new MemoryStream();
                image.Save(ms, Drw.Imaging.ImageFormat.Png);
                BitmapImage mi = new BitmapImage();
                mi.BeginInit();
                mi.StreamSource = ms;
                mi.EndInit();
                return mi;
            }            
        }

        public class RibbonCommandHandler : ICommand
        {
            /// <summary>
            /// Buttons are always enabled. CanExecuteChanged is declared only to satisfy ICommand
            /// and is never raised here.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            /// <summary>
            /// The ribbon passes the clicked button as the parameter, and its Id selects the
            /// command. A parameter that is not a RibbonButton is ignored.
            /// </summary>
            public void Execute(object parameter)
            {
                if (parameter is Win.RibbonButton)
                {
                    Win.RibbonButton button = parameter as Win.RibbonButton;
                    // The leading underscore requests the global command name regardless of
                    // language, and the trailing space submits the command as Enter would. The
                    // flags activate the document, do not wrap up an inactive document, and echo
                    // the command.
                    if (button.Id == Btn1Id){ Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND ", true, false, true); }
                    if (button.Id == Btn2Id) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND_PICK ", true, false, true); }
                    if (button.Id == Btn3Id) { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_SBND_ALL ", true, false, true); }
                }
            }
        }
    }
}
