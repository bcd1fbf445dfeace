/*
 * Once the Space Center scene starts, this builds a plain-text listing of every registered
 * structure and writes it to PluginData/BuildingReference.txt in the mod's GameData folder. Start
 * calls Write and catches any exception, so a failed write only logs a warning. For each
 * structure, Write takes its shape from ColonyObjectFactory and measures it at scale 1. It then
 * picks its appearance and lists its attach nodes and its flow summary, formatting every number
 * through F.
 */
namespace ConstellationColonies
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Writes a plain-text building reference to the GameData so that people editing the
    /// addons have one place to look up attach nodes, sizes and how a building fits in.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class ColonyReference : MonoBehaviour
    {
        private void Start()
        {
            try
            {
                Write();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ConstellationColonies] Couldn't write the building reference: " + e.Message);
            }
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal mark is always a point whatever the player's
        /// locale. It keeps at most two decimals and drops trailing zeros: 2f gives "2" and 1.256f
        /// gives "1.26".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void Write()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("Constellation Colonies 0.28.1 - building reference");
            sb.AppendLine("Written by the game at the Space Center on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", inv) + ".");
            sb.AppendLine("Sizes are metres at the size players build them: width (x, left-right) x depth (z, back-front) x height (y).");
            sb.AppendLine("Attach nodes are metres from the building's centre, then the direction they face.");
            sb.AppendLine();

            // Structures from the ConstellationColonies addon come first, then those from every
            // other addon, each group sorted by category and then title.
            foreach (var s in StructureRegistry.All
                .OrderBy(x => x.Addon == "ConstellationColonies" ? 0 : 1)
                .ThenBy(x => x.Category).ThenBy(x => x.Title))
            {
                var shape = ColonyObjectFactory.StructureShape(s);
                // Measured at scale 1, matching the header's promise. The size line prints x, z, y
                // to give width, depth, height.
                var size = ColonyObjectFactory.Extents(shape, 1f);

                string appearance;
                // The first match wins: an addon model, then stock scene buildings, then a part. A
                // part counts only if it is named and PartLoader knows it.
                if (StructureModels.FindAddonModel(s) != null)
                    appearance = "model " + s.Model;
                else if (StructureModels.FindSceneModel(s) != null)
                    appearance = "stock building " + string.Join(", ", s.SceneModels.ToArray());
                else if (s.Part.Length > 0 && PartLoader.getPartInfoByName(s.Part) != null)
                    appearance = "part " + s.Part + " (" + PartLoader.getPartInfoByName(s.Part).title + ")";
                else
                    appearance = "none (grey box)";

                sb.AppendLine("[" + s.Name + "] " + s.Title + "   (" + AddonRegistry.For(s.Addon).Title + ", " + s.Category + ")");
                // The reskin note appears only when ReskinBy is non-empty, and it shows that
                // addon's title.
                sb.AppendLine("  look:  " + appearance + ", scale " + F(s.EffectiveScale) + (s.ReskinBy.Length > 0 ? ", reskinned by " + AddonRegistry.For(s.ReskinBy).Title : ""));
                sb.AppendLine("  size:  " + F(size.x) + " x " + F(size.z) + " x " + F(size.y) + " m");

                // Nodes come from the same shape at scale 1, so their positions agree with the
                // size line.
                foreach (var node in ColonyNodes.For(shape, 1f))
                {
                    // PadRight(7) lines up node names of up to seven characters; longer names push
                    // the rest of the line right.
                    sb.AppendLine("  node " + node.Name.PadRight(7) +
                        " at " + F(node.Position.x) + ", " + F(node.Position.y) + ", " + F(node.Position.z) +
                        "  facing " + F(node.Direction.x) + ", " + F(node.Direction.y) + ", " + F(node.Direction.z));
                }

                // Newlines in the summary are replaced with "; " so each structure's flows stay on
                // one line.
                sb.AppendLine("  does:  " + s.FlowSummary().Replace("\n", "; "));
                sb.AppendLine();
            }

            // The file is overwritten on each visit, and CreateDirectory does nothing if the
            // folder already exists.
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/ConstellationColonies/PluginData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "BuildingReference.txt"), sb.ToString());
        }
    }
}
