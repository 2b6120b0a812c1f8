// A stand-in for AutoCAD's managed API: these namespaces are named by the plug-in's using directives,
// though nothing in them is called, and a namespace exists in an assembly only through a type in it.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class Database
    {
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public sealed class SpatialFilter
    {
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
    }
}
