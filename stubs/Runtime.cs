// A stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Runtime): not the host, only what the plug-in calls.
using System.IO;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>What the host creates from a loaded plug-in assembly and starts and stops.</summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public sealed class DynamicLinker
    {
        /// <summary>The product's language; the host sets it, 1033 (English) until then.</summary>
        public int ProductLcid { get; set; } = 1033;

        /// <summary>Loading a file that is not there fails, as the host's load would.</summary>
        public void LoadModule(string fileName, bool printErrorMsg, bool loadAsSystem)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The module to load is not there.", fileName);
            }
        }
    }
}
