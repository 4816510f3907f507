// Stand-in for the plant host's 3D content manager (Autodesk.ZenlaTro.PnP3dContentMgd): content
// adapters by domain, the metadata of parametric (ACP) scripts, their images, and the content pack
// configuration; written from the callers in this repo.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Autodesk.ZenlaTro.PartsRepository;

namespace Autodesk.ZenlaTro.PnP3dContentMgd
{
    public class PnP3dACPParam
    {
        public PnP3dACPParam(string name, string type, string defaultValue, string shortTip, string longTip)
        {
            ParamName = name; ParamType = type; DefaultValue = defaultValue; ShortTip = shortTip; LongTip = longTip;
        }
        public string ParamName { get; }
        /// <summary>"LENGTH", "LENGTH0" or "ANGLE".</summary>
        public string ParamType { get; }
        public string DefaultValue { get; }
        public string ShortTip { get; }
        public string LongTip { get; }
    }

    /// <summary>The metadata of a content script: its parameters in order.</summary>
    public class P3dACPScript
    {
        public P3dACPScript(string name, params PnP3dACPParam[] ps) { Name = name; Params = new List<PnP3dACPParam>(ps); }
        public string Name { get; }
        public List<PnP3dACPParam> Params { get; }
    }

    /// <summary>The metadata of a parametric (ACP) script.</summary>
    public class PnP3dACPScript : P3dACPScript
    {
        public PnP3dACPScript(string name, params PnP3dACPParam[] ps) : base(name, ps) { }
    }

    public class PnP3dContentAdapter
    {
        public enum imageType { Sizing }

        protected PnP3dContentAdapter(string domain) { ContentDomain = domain; }
        public string ContentDomain { get; }

        /// <summary>The metadata of the script that builds a catalog part, or null.</summary>
        public virtual P3dACPScript getMetaData(Part part) { return null; }
    }

    /// <summary>The adapter of the "P3D" domain. Its scripts are those installed with AddScript; its
    /// images are the files "&lt;name&gt;.png" of ImageFolder.</summary>
    public class PnP3dACPAdapter : PnP3dContentAdapter
    {
        static readonly Dictionary<string, PnP3dACPScript> s_scripts = new Dictionary<string, PnP3dACPScript>(StringComparer.OrdinalIgnoreCase);

        public PnP3dACPAdapter() : base("P3D") { }

        public static string ImageFolder { get; set; }
        public static void AddScript(PnP3dACPScript script) { s_scripts[script.Name] = script; }

        public PnP3dACPScript getMetaData(string scriptName)
        {
            PnP3dACPScript s;
            return scriptName != null && s_scripts.TryGetValue(scriptName, out s) ? s : null;
        }

        public override P3dACPScript getMetaData(Part part)
        {
            return part.Geometry == null ? null : getMetaData(part.Geometry.Name);
        }

        public Bitmap getSizingImage(string partType) { return LoadImage(partType); }
        public Bitmap getImage(string scriptName, imageType type) { return LoadImage(scriptName + "_" + type); }

        static Bitmap LoadImage(string name)
        {
            string f = ImageFolder == null ? null : Path.Combine(ImageFolder, name + ".png");
            return f != null && File.Exists(f) ? new Bitmap(f) : null;
        }
    }

    public class PnP3dContentManager
    {
        static PnP3dContentManager s_manager;
        readonly List<PnP3dContentAdapter> m_adapters = new List<PnP3dContentAdapter> { new PnP3dACPAdapter() };

        public static PnP3dContentManager getContentManager()
        {
            return s_manager ?? (s_manager = new PnP3dContentManager());
        }

        public PnP3dContentAdapter findAdapterByContentDomain(string domain)
        {
            return m_adapters.Find(a => string.Equals(a.ContentDomain, domain, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Settings shared by the content packs.</summary>
    public class ContentPackCommon
    {
        public string CustomPartsSepcsFolderPath { get; set; }
    }

    public class PnP3dContentConfig
    {
        static readonly PnP3dContentConfig s_config = new PnP3dContentConfig();
        public static PnP3dContentConfig GetInstance() { return s_config; }
        public ContentPackCommon CPackCommon { get; } = new ContentPackCommon();
    }
}
