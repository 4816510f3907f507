// Stand-in for the plant host's project manager, project parts and application
// (Autodesk.ZenlaTro.ProjectManager, .P3dProjectParts, .PlantInstance): a project with named parts,
// each with its data links, and the project's string tables; written from the callers in this repo.
using System.Collections.Generic;
using Autodesk.ZenlaTro.DataLinks;
using Autodesk.ZenlaTro.ProjectManager;

namespace Autodesk.ZenlaTro.ProjectManager
{
    /// <summary>A part of a plant project (such as "Piping") with its data links.</summary>
    public class Project
    {
        public DataLinksManager DataLinksManager { get; set; }
        public PlantProject OwnerPlantProject { get; internal set; }
    }

    /// <summary>The parts of a project by name; an unknown name gives null.</summary>
    public class ProjectPartCollection
    {
        readonly PlantProject m_owner;
        readonly Dictionary<string, Project> m_parts = new Dictionary<string, Project>();
        internal ProjectPartCollection(PlantProject owner) { m_owner = owner; }

        public Project this[string name] { get { Project p; return m_parts.TryGetValue(name, out p) ? p : null; } }

        public void Add(string name, Project part)
        {
            part.OwnerPlantProject = m_owner;
            m_parts[name] = part;
        }
    }

    public class PlantProject
    {
        readonly AppStringTableReader m_strings = new AppStringTableReader();
        public PlantProject() { ProjectParts = new ProjectPartCollection(this); }
        public ProjectPartCollection ProjectParts { get; }
        public AppStringTableReader GetStringTableReader() { return m_strings; }
    }

    /// <summary>The project's localized strings, by table type, table and name.</summary>
    public class AppStringTableReader
    {
        public enum StringTableType { StringTableTypePortTable }

        readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

        /// <summary>The host adds a localized string.</summary>
        public void AddString(StringTableType type, string table, string name, string value) { m_strings[type + "|" + table + "|" + name] = value; }

        /// <summary>Sets value and returns true when the string is known; otherwise leaves value.</summary>
        public bool FindLocalizedString(StringTableType type, string table, string name, ref string value)
        {
            string s;
            if (!m_strings.TryGetValue(type + "|" + table + "|" + name, out s)) return false;
            value = s;
            return true;
        }
    }
}

namespace Autodesk.ZenlaTro.P3dProjectParts
{
    public enum ProjectUnitsType { Metric, Imperial }

    /// <summary>The Piping part of a project: its spec sheets folder and units.</summary>
    public class PipingProject : Project
    {
        public string SpecSheetsDirectory { get; set; }
        public ProjectUnitsType ProjectUnitsType { get; set; }
    }
}

namespace Autodesk.ZenlaTro.PlantInstance
{
    /// <summary>The running plant application: its current project.</summary>
    public static class PlantApplication
    {
        public static PlantProject CurrentProject { get; set; }

        /// <summary>The named part of the current project, or null.</summary>
        public static Project ProjectPart(string name)
        {
            return CurrentProject == null ? null : CurrentProject.ProjectParts[name];
        }
    }
}
