/*
 * Supplies drop-down choices for the editor's property grid. Each converter derives from
 * ListConverter and only overrides Values, which reads GameCatalog.Current and GameCatalog.Project
 * each time the list is requested, so the choices follow the latest scan and project edits. Most
 * lists begin with an empty entry so a field can be cleared.
 */
namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>Offers a list of strings as a property's combo-box
    /// choices, while still allowing free text.</summary>
    public abstract class ListConverter : StringConverter
    {
        protected abstract IEnumerable<string> Values();

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
        /// <summary>
        /// Not exclusive, so typed names outside the list are still accepted.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return false; }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Values is evaluated afresh on every call, and ToList keeps the order it returned.
            return new StandardValuesCollection(Values().ToList());
        }
    }

    /// <summary>Resource names, installed and from the current project.</summary>
    public class ResourceNameConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            AddonProject p = GameCatalog.Project;
            // Installed names from other folders plus the project's own; unlike most lists, no
            // empty entry is offered.
            HashSet<string> all = new HashSet<string>(GameCatalog.Current.ResourceNames(p != null ? p.FolderPath : ""));
            if (p != null) foreach (ResourceDef r in p.Resources) all.Add(r.Name);
            return all.OrderBy(x => x);
        }
    }

    /// <summary>Part internal names.</summary>
    public class PartNameConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // Keys are in the '.' form Scan stores, already ordinal-sorted by the dictionary.
            return new[] { "" }.Concat(GameCatalog.Current.Parts.Keys);
        }
    }

    /// <summary>Model files shipped in the project, with the names the cfg
    /// expects them by.</summary>
    public class ModelPathConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // Names come without extension and prefixed with the project folder, the form a cfg
            // references a model by.
            return new[] { "" }.Concat(GameCatalog.AddonFiles(GameCatalog.Project, ".mu"));
        }
    }

    /// <summary>Icon image files shipped in the project.</summary>
    public class IconPathConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            return new[] { "" }.Concat(GameCatalog.AddonFiles(GameCatalog.Project, ".png", ".dds", ".tga", ".jpg"));
        }
    }

    /// <summary>Tech ids from the KSP tech tree.</summary>
    public class TechConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            return new[] { "" }.Concat(GameCatalog.Current.Techs.Keys);
        }
    }

    /// <summary>Tag words commonly used by structures.</summary>
    public class TagConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // The empty string is part of the set, so it sorts first.
            HashSet<string> all = new HashSet<string>(new[] { "", "launchpad", "recovery", "hangar", "dock" });
            foreach (KeyValuePair<string, CfgNode> t in GameCatalog.Current.StructureNodes)
                foreach (string v in t.Value.GetAll("tag"))
                    foreach (string word in v.Split(','))
                        if (word.Trim().Length > 0) all.Add(word.Trim().ToLowerInvariant());
            return all.OrderBy(x => x);
        }
    }

    /// <summary>Colony technology ids.</summary>
    public class ColonyTechConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // Includes the project's own colony tech ids as well as installed ones.
            return new[] { "" }.Concat(GameCatalog.Current.ColonyTechIds(GameCatalog.Project));
        }
    }

    /// <summary>Colony structure names already available for use.</summary>
    public class StructureNameConverter : ListConverter
    {
        protected override IEnumerable<string> Values()
        {
            // No empty entry here; installed and project structure names are merged, so each shows
            // once.
            HashSet<string> all = new HashSet<string>();
            foreach (KeyValuePair<string, CfgNode> t in GameCatalog.Current.StructureNodes)
                if (t.Value.Get("name") != null) all.Add(t.Value.Get("name"));
            if (GameCatalog.Project != null)
                foreach (StructureDef st in GameCatalog.Project.Structures) all.Add(st.Name);
            return all.OrderBy(x => x);
        }
    }
}
