// Stand-in for MSTSCLib, the interop of the Windows remote-desktop ActiveX: the client imports the
// namespace and calls nothing in it, so it holds only what lets the import compile.
namespace MSTSCLib
{
    internal interface IMsTscAx { }
}
