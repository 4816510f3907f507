// Stand-in for the native side the plug-ins call (C++ host SDK globals, shown as Module1, and the
// native data links bridge NativeDataLinks) and the native structs they pass around; written from
// the callers in this repo. Native memory is taken from the process heap (HGlobal).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.P3dProjectParts;
using Autodesk.ZenlaTro.PlantInstance;
using Autodesk.ZenlaTro.PartsRepository;

/// <summary>A native string: its UTF-16 buffer (zero-terminated) and length; 16 bytes.</summary>
public unsafe struct AcString
{
    public char* Buffer;
    public long Length;
}

/// <summary>A native object id: the pointer behind it, 8 bytes.</summary>
public struct AcDbObjectId
{
    public long Id;
}

/// <summary>A native spec part shared by reference count.</summary>
public struct AcPp3dSpecPart
{
    public int RefCount;
}

/// <summary>The native command that moves an equipment nozzle.</summary>
public struct AcPp3dEquipmentNozzleMoveCmd
{
}

/// <summary>A native part outside any spec, built from a content geometry.</summary>
public unsafe struct AcPp3dNonSpecPart
{
    public char* GeometryName;
    public char* Geometry;
    public int PortCount;
    public double Scale;
    public int LinearUnit;
    public AcPpDataLinksManager* DataLinks;
}

/// <summary>The native peer of a managed DataLinksManager (a GCHandle to it).</summary>
public struct AcPpDataLinksManager
{
    public IntPtr Managed;
}

public class AcEdJig
{
    public enum DragStatus { kNormal, kCancel, kModeless }
}

public static unsafe class Module1
{
    static IntPtr s_specBuffer;

    /// <summary>Host state the functions below report: routing running, input pending, current spec.</summary>
    public static bool RoutingActive;
    public static bool InputPending;
    public static string CurrentSpec;

    /// <summary>Nonzero while pipe routing runs.</summary>
    public static int byk() { return RoutingActive ? 1 : 0; }

    public static int acedIsInputPending() { return InputPending ? 1 : 0; }

    /// <summary>The current routing spec as a zero-terminated wide string (null when none); valid until the next call.</summary>
    public static char* AcPp3dGetCurrentSpec()
    {
        if (s_specBuffer != IntPtr.Zero) Marshal.FreeHGlobal(s_specBuffer);
        s_specBuffer = CurrentSpec == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(CurrentSpec);
        return (char*)s_specBuffer;
    }

    public static void* acutNew(ulong size) { return (void*)Marshal.AllocHGlobal((IntPtr)(long)size); }
    public static void acutDelete(void* p) { Marshal.FreeHGlobal((IntPtr)p); }

    /// <summary>Constructs a string in the storage dst with a copy of the zero-terminated src; returns dst.</summary>
    public static AcString* acStrCopy(AcString* dst, char* src)
    {
        string s = new string(src);
        dst->Buffer = (char*)Marshal.StringToHGlobalUni(s);
        dst->Length = s.Length;
        return dst;
    }

    /// <summary>The linear unit of the current project: millimeters for a metric Piping part, else inches.</summary>
    public static Units AcPp3dGetCurrentLinearUnit()
    {
        PipingProject p = PlantApplication.ProjectPart("Piping") as PipingProject;
        return p != null && p.ProjectUnitsType == ProjectUnitsType.Metric ? Units.Millimeters : Units.Inches;
    }

    /// <summary>Runs the nozzle move jig for a port. With no user at hand it ends at once: normally,
    /// or cancelled when there is no command.</summary>
    public static AcEdJig.DragStatus bcm(AcPp3dEquipmentNozzleMoveCmd* cmd, int portIndex, string focusedParameter)
    {
        if (cmd == null) return AcEdJig.DragStatus.kCancel;
        return AcEdJig.DragStatus.kNormal;
    }

    /// <summary>Drops one reference to a spec part and frees it with the last.</summary>
    public static void AcPp3dSpecPartRelease(AcPp3dSpecPart* part)
    {
        if (--part->RefCount <= 0) acutDelete(part);
    }
}

public static unsafe class NativeDataLinks
{
    static readonly Dictionary<DataLinksManager, IntPtr> s_peers = new Dictionary<DataLinksManager, IntPtr>();

    /// <summary>The native peer of a links manager, made on first request and kept for the session.</summary>
    public static AcPpDataLinksManager* GetNativeLinksManager(DataLinksManager dlm)
    {
        IntPtr p;
        if (!s_peers.TryGetValue(dlm, out p))
        {
            p = Marshal.AllocHGlobal(sizeof(AcPpDataLinksManager));
            ((AcPpDataLinksManager*)p)->Managed = GCHandle.ToIntPtr(GCHandle.Alloc(dlm));
            s_peers[dlm] = p;
        }
        return (AcPpDataLinksManager*)p;
    }

    /// <summary>A new GCHandle (as pointer) to the project database behind a native links manager; the caller frees it.</summary>
    public static void* GetPnPDatabaseHandle(AcPpDataLinksManager* pDLM)
    {
        DataLinksManager dlm = (DataLinksManager)GCHandle.FromIntPtr(pDLM->Managed).Target;
        return GCHandle.ToIntPtr(GCHandle.Alloc(dlm.PnPDatabase)).ToPointer();
    }
}
