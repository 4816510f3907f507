// Stand-in for the CAD host API (Runtime): disposable wrappers and runtime class descriptors.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class DisposableWrapper : IDisposable
    {
        public virtual void Dispose() { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) { return RXClass.GetClass(type); }
    }

    // One descriptor per .NET type, so descriptors compare by reference.
    public sealed class RXClass : RXObject
    {
        static readonly Dictionary<Type, RXClass> _all = new Dictionary<Type, RXClass>();
        RXClass() { }
        public static new RXClass GetClass(Type type)
        {
            lock (_all)
            {
                RXClass c;
                if (!_all.TryGetValue(type, out c)) _all[type] = c = new RXClass();
                return c;
            }
        }
    }
}
