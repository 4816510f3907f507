// Stand-in for the CAD host API (EditorInput): the result of an interactive prompt or jig.
namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Cancel, Modeless, Error }
}
