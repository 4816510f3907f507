// Stand-in for the CAD host API (ApplicationServices): a hierarchical, registry-like settings section.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public interface IConfigurationSection : IDisposable
    {
        IConfigurationSection CreateSubsection(string name);
        void WriteProperty(string name, string value);
        void WriteProperty(string name, int value);
    }
}
