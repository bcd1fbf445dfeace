/*
 * Builds a list of issues (errors, warnings and tips) for an add-on project by comparing its
 * settings with a GameCatalog of the KSP install. Check runs project-wide checks first, then
 * reskins, then CheckTechs, then resources, then structures. Resources come before structures
 * because each project resource is added to the known set that structure flow checks read. Three
 * closures append to one shared list, so every problem is collected rather than stopping at the
 * first. A list holding only tips, or nothing, gets a "No errors" tip put first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ColonyAddonCreator
{
    // Checks the add-on against the KSP install.
    public static class Validator
    {
        /// <summary>
        /// Ids must be one or more letters, digits, underscores, dots or hyphens across the whole
        /// string.
        /// </summary>
        static readonly Regex IdChars = new Regex(@"^[A-Za-z0-9_.-]+$");
        /// <summary>
        /// Tags allow only lowercase letters, digits, underscore and hyphen.
        /// </summary>
        static readonly Regex TagChars = new Regex(@"^[a-z0-9_-]+$");

        // Compares two versions dot by dot (1.10 is newer than 1.9).
        static int CompareVersions(string a, string b)
        {
            // A null version is treated as empty.
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            // Missing parts and parts that don't parse count as 0. So "1.0" equals "1", "1.10"
            // beats "1.9" (10 > 9), and "0.20" beats "0.2" (20 > 2).
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = 0;
                int yi = 0;
                if (i < x.Length) int.TryParse(x[i].Trim(), out xi);
                if (i < y.Length) int.TryParse(y[i].Trim(), out yi);
                // The first part that differs decides the order.
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }

        public static List<Issue> Check(AddonProject p, GameCatalog game)
        {
            var issues = new List<Issue>();

            // All three closures capture the same issues list, which CheckTechs also writes to
            // through them.
            Action<string> err = m => issues.Add(new Issue(IssueLevel.Error, m));
            Action<string> warn = m => issues.Add(new Issue(IssueLevel.Warning, m));
            Action<string> tip = m => issues.Add(new Issue(IssueLevel.Tip, m));

            if (!IdChars.IsMatch(p.FolderName))
                err("The folder name '" + p.FolderName + "' should only use letters, digits, _ . or -.");
            if (p.FolderName == "ConstellationColonies")
                err("The add-on can't use the Core's folder name.");
            if (string.IsNullOrWhiteSpace(p.Title))
                err("Give the add-on a title.");
            if (string.IsNullOrWhiteSpace(p.Version))
                warn("Give the add-on a version, e.g. 1.0.");
            // This warns only when all four lists are empty.
            if (p.Structures.Count == 0 && p.Resources.Count == 0 && p.Reskins.Count == 0 && p.Techs.Count == 0)
                warn("The add-on has no structures, resources, reskins or tech nodes yet.");

            // Any reskin, any structure with Solar, science or funds, or any resource with an
            // alert counts as using 0.20 features.
            bool needs020 = p.Reskins.Count > 0
                || p.Structures.Any(x => x.Solar || x.SciencePerHour > 0 || x.FundsPerHour > 0)
                || p.Resources.Any(x => x.Alert);
            // An empty MinCoreVersion compares as 0.0, so it also triggers this warning, and so
            // does "0.19".
            if (needs020 && CompareVersions(p.MinCoreVersion, "0.20") < 0)
                warn("You use 0.20 features (reskins, solar, science, funds or alerts). Set Needs Core version to 0.20 on the Add-on tab.");

            // Reskins: the building must exist (installed, or added by this add-on) and the model / part / icon must resolve.
            foreach (ReskinDef rk in p.Reskins)
            {
                string who = "Reskin of '" + rk.Structure + "'";
                // The remaining reskin checks need a building name, so this reskin is skipped
                // after the error.
                if (string.IsNullOrWhiteSpace(rk.Structure))
                {
                    err("A reskin doesn't say which building it changes.");
                    continue;
                }
                // The building counts if any installed structure node has that name or this
                // project defines one.
                bool owned = game.StructureNodes.Any(kv => kv.Value.Get("name") == rk.Structure);
                if (!owned && !p.Structures.Any(x => x.Name == rk.Structure))
                    err(who + ": no installed building has that name. Pick one from the list.");
                // Each duplicate entry reports this, so two reskins of one building give two
                // errors.
                if (p.Reskins.Count(x => x.Structure == rk.Structure) > 1)
                    err(who + ": the add-on reskins this building more than once.");
                // A Scale of zero or less counts as unset here.
                if (string.IsNullOrWhiteSpace(rk.Model) && string.IsNullOrWhiteSpace(rk.Part)
                    && string.IsNullOrWhiteSpace(rk.Icon) && rk.Scale <= 0 && string.IsNullOrWhiteSpace(rk.Rotation))
                    warn(who + ": it doesn't change anything yet. Set a Model, Part, Icon, Scale or Rotation.");

                if (!string.IsNullOrWhiteSpace(rk.Model) && !game.ModelExists(rk.Model, p))
                    err(who + ": the model '" + rk.Model + "' isn't a .mu file in GameData (or the add-on folder).");
                // Part names are checked only once the catalog has scanned parts; otherwise this
                // check is skipped.
                if (!string.IsNullOrWhiteSpace(rk.Part) && game.PartsScanned && !game.PartExists(rk.Part))
                    err(who + ": no part named '" + rk.Part + "'.");
                if (!string.IsNullOrWhiteSpace(rk.Icon) && !game.TextureExists(rk.Icon, p))
                    warn(who + ": the icon '" + rk.Icon + "' isn't in the add-on folder.");
                if (!string.IsNullOrWhiteSpace(rk.Rotation))
                {
                    // Only the number of comma-separated pieces is checked: "90, 0, 0" passes and
                    // "90,0" gives an error.
                    string[] rp = rk.Rotation.Split(',');
                    if (rp.Length != 3) err(who + ": the rotation should be three numbers, like 90, 0, 0.");
                }
            }

            // Tech-tree nodes (Core 0.26).
            CheckTechs(p, game, err, warn, tip);

            // This tip appears only when KSP was found.
            if (game.KspFound && !game.IsInGameData(p.FolderPath))
                tip("The add-on folder isn't in KSP's GameData. Use Install to copy it there to try it in the game.");

            // Every resource the add-on can use: its own, the Core's and any other add-on's.
            var known = new HashSet<string>(game.ResourceNames(p.FolderPath));
            // known starts from the catalog's resource names for this folder, and each project
            // resource is added after its own checks.
            foreach (ResourceDef r in p.Resources)
            {
                if (!IdChars.IsMatch(r.Name ?? ""))
                    err("Resource '" + r.Name + "': the name should only use letters, digits, _ . or -.");
                if (p.Resources.Count(x => x.Name == r.Name) > 1)
                    err("Resource name '" + r.Name + "' is used twice.");
                string other;
                // other receives the name of whichever add-on already defines the resource.
                if (game.OtherResourceOwner(r.Name, p.FolderPath, out other))
                    err("Resource '" + r.Name + "' is already defined by " + other
                        + ". Use that one instead (just use its name in inputs, outputs and storage) "
                        + "or pick another name.");
                if (string.IsNullOrWhiteSpace(r.Abbreviation))
                    warn("Resource '" + r.Name + "' has no abbreviation.");
                // A resource starting at 10 with capacity 5 triggers this warning.
                if (r.StartingAmount > r.StartingCapacity)
                    warn("Resource '" + r.Name + "' starts with more than its starting capacity; the extra is lost.");
                if (r.StartingCapacity <= 0)
                    tip("Resource '" + r.Name + "' has no starting capacity, so colonies can only hold it in buildings that store it.");
                known.Add(r.Name);
            }

            foreach (StructureDef s in p.Structures)
            {
                // This label prefixes every structure message.
                string who = "'" + s.Title + "' (" + s.Name + ")";

                if (!IdChars.IsMatch(s.Name ?? ""))
                    err(who + ": the name should only use letters, digits, _ . or -.");
                if (p.Structures.Count(x => x.Name == s.Name) > 1)
                    err(who + ": the name is used twice.");
                string owner;
                // The naming tip is given only when there's no clash. The prefix test ignores
                // case, so folder "MyPack" accepts "mypack_Dome".
                if (game.OtherStructureOwner(s.Name, p.FolderPath, out owner))
                    err(who + ": the name is already used by " + owner
                        + ". Structure names must be unique across every add-on.");
                else if (!(s.Name ?? "").StartsWith(p.FolderName, StringComparison.OrdinalIgnoreCase))
                    tip(who + ": start the name with your add-on's name (e.g. " + p.FolderName + "_" + s.Name
                        + ") so no other add-on can clash with it. Do it before anyone builds it.");
                if (string.IsNullOrWhiteSpace(s.Title))
                    err(who + ": give it a title.");
                if (string.IsNullOrWhiteSpace(s.Category))
                    warn(who + ": give it a category (a parts-panel tab).");

                // A structure has a look if Model, Part or SceneModel is set. Only Model and Part
                // are checked against the install.
                bool hasModel = false;
                if (!string.IsNullOrWhiteSpace(s.Model))
                {
                    hasModel = true;
                    if (!game.ModelExists(s.Model, p))
                        err(who + ": the model '" + s.Model + "' isn't a .mu file in GameData (or the add-on folder). "
                            + "Use a path like " + p.FolderName + "/Models/name, without .mu.");
                }
                if (!string.IsNullOrWhiteSpace(s.Part))
                {
                    hasModel = true;
                    if (game.PartsScanned && !game.PartExists(s.Part))
                        err(who + ": no part named '" + s.Part + "' in GameData. Remember KSP turns _ into . in part names.");
                }
                if (!string.IsNullOrWhiteSpace(s.SceneModel))
                    hasModel = true;
                if (!hasModel)
                    err(who + ": set a Part (or your own Model) so it has a look.");

                if (!string.IsNullOrWhiteSpace(s.Icon) && !game.TextureExists(s.Icon, p))
                    warn(who + ": the icon '" + s.Icon + "' isn't a .png or .dds file in the add-on folder.");
                // Scale must be strictly positive, so zero is an error.
                if (s.Scale <= 0) err(who + ": the scale must be above 0.");
                if (!string.IsNullOrWhiteSpace(s.Rotation))
                {
                    string[] rp = s.Rotation.Split(',');
                    if (rp.Length != 3) err(who + ": the rotation should be three numbers, like 90, 0, 0.");
                }

                // Resource amounts, and the names must be real resources.
                var flowLists = new Dictionary<string, List<Flow>>
                {
                    { "input", s.Inputs }, { "output", s.Outputs }, { "storage", s.Storage }, { "cost", s.Costs }
                };
                // Each flow list is checked under its own label. A missing resource and an unknown
                // resource rule each other out, but the amount is checked either way.
                foreach (var set in flowLists)
                    foreach (Flow f in set.Value)
                    {
                        if (string.IsNullOrWhiteSpace(f.Resource))
                            err(who + ": a " + set.Key + " has no resource.");
                        else if (!known.Contains(f.Resource))
                            err(who + ": the " + set.Key + " '" + f.Resource
                                + "' isn't a colony resource (not in the Core, your add-on or another installed add-on).");
                        if (f.Amount <= 0) err(who + ": the " + set.Key + " of " + f.Resource + " needs an amount above 0.");
                    }

                if (s.SciencePerHour < 0 || s.FundsPerHour < 0)
                    err(who + ": science and funds per hour can't be below 0.");
                // Solar only matters for a structure that outputs resources or makes science or
                // funds.
                if (s.Solar && s.Outputs.Count == 0 && s.SciencePerHour <= 0 && s.FundsPerHour <= 0)
                    tip(who + ": it's marked Solar but makes nothing, so sunlight changes nothing.");
                if (s.Inputs.Count == 0 && s.Outputs.Count == 0 && s.Storage.Count == 0 && s.CrewCapacity == 0
                    && s.SciencePerHour <= 0 && s.FundsPerHour <= 0)
                    tip(who + ": it doesn't use, make or store anything, so it's decoration only.");
                if (s.Costs.Count == 0 && s.Funds <= 0)
                    tip(who + ": it's free to build. Most Core buildings cost Material Kits (MaterialKits).");

                // Runs only when the catalog loaded tech nodes, and the id is trimmed before the
                // lookup.
                if (!string.IsNullOrWhiteSpace(s.TechRequired) && game.Techs.Count > 0
                    && !game.Techs.ContainsKey((s.TechRequired == null ? "" : s.TechRequired.Trim())))
                    err(who + ": there's no tech-tree node with the id '" + s.TechRequired + "'. Pick one from the list.");

                if (s.MaxPerColony < 0) err(who + ": max per colony can't be below 0.");
                foreach (string tag in s.TagList)
                    if (!TagChars.IsMatch(tag))
                        err(who + ": the tag '" + tag + "' should only use letters, digits, _ or -.");
                // Either tags or spawn points need Core 0.27, and MinCoreVersion is compared the
                // same way as above.
                if ((s.TagList.Any() || s.SpawnPoints.Count > 0)
                    && CompareVersions(p.MinCoreVersion, "0.27") < 0)
                    warn(who + ": tags and spawn points need Constellation Colonies 0.27. Set Needs Core version to 0.27 on the Add-on tab.");
                if (s.TagList.Any())
                    tip(who + ": tags (" + string.Join(", ", s.TagList.ToArray()) + ") do nothing by themselves. A plugin add-on with its own DLL uses them.");

                foreach (SpawnPointDef sp in s.SpawnPoints)
                {
                    if (string.IsNullOrWhiteSpace(sp.Name))
                        err(who + ": a spawn point has no name.");
                    else if (s.SpawnPoints.Count(x => x.Name == sp.Name) > 1)
                        err(who + ": two spawn points are named '" + sp.Name + "'.");
                    // A direction whose absolute components sum below 0.0001 counts as zero.
                    if (Math.Abs(sp.DirX) + Math.Abs(sp.DirY) + Math.Abs(sp.DirZ) < 0.0001)
                        err(who + ": spawn point '" + sp.Name + "' has no direction.");
                    // The 1.001 limit lets positions of exactly ±1 pass.
                    if (Math.Abs(sp.X) > 1.001 || Math.Abs(sp.Y) > 1.001 || Math.Abs(sp.Z) > 1.001)
                        warn(who + ": spawn point '" + sp.Name + "' is outside the model's box (positions go from -1 to 1).");
                }

                // Colony tech has to be a real node.
                if (!string.IsNullOrWhiteSpace(s.ColonyTech) && !game.ColonyTechIds(p).Contains(s.ColonyTech.Trim()))
                    warn(who + ": there's no colony tech node with the id '" + s.ColonyTech + "'. Pick one from the list.");
                if (s.StartingSupplies)
                    warn(who + ": Starting supplies is meant for the Core's Supply Cache only. New colonies get the first structure with it.");
                // Any crewed structure with no inputs gets this tip.
                if (s.CrewCapacity > 0 && s.Inputs.Count == 0)
                    tip(who + ": it houses kerbals but uses no supplies. The Core Habitat uses Food, Water and Oxygen.");

                foreach (AttachNode n in s.Nodes)
                {
                    if (Math.Abs(n.DirX) + Math.Abs(n.DirY) + Math.Abs(n.DirZ) < 0.0001)
                        err(who + ": an attach node has no direction.");
                    if (Math.Abs(n.X) > 1.001 || Math.Abs(n.Y) > 1.001 || Math.Abs(n.Z) > 1.001)
                        warn(who + ": an attach node is outside the model's box (positions go from -1 to 1).");
                }
            }

            // All is true on an empty list, so a project with no findings also gets this tip. Any
            // error or warning stops it.
            if (issues.All(i => i.Level == IssueLevel.Tip))
                issues.Insert(0, new Issue(IssueLevel.Tip, "No errors. The add-on is ready to try in the game."));
            return issues;
        }

        static void CheckTechs(AddonProject p, GameCatalog game, Action<string> err, Action<string> warn, Action<string> tip)
        {
            // The 0.26 warning applies even with no own nodes when a structure names a ColonyTech.
            // The node checks below then run only if the project has nodes.
            bool hasNodes = p.Techs.Count > 0;
            bool usesTech = p.Structures.Any(s => !string.IsNullOrWhiteSpace(s.ColonyTech));
            if ((hasNodes || usesTech) && CompareVersions(p.MinCoreVersion, "0.26") < 0)
                warn("Colony tech nodes (and a building's Colony tech) need Constellation Colonies 0.26. "
                    + "Set Needs Core version to 0.26 on the Add-on tab.");
            if (p.Techs.Count == 0) return;

            // The known ids come from the catalog and include the project's own nodes.
            HashSet<string> ids = new HashSet<string>(game.ColonyTechIds(p));
            // The layout is built once and its loops computed once, and both are shared by every
            // node checked below.
            List<TechLayoutNode> layout = TechLayout.Build(p, game);
            HashSet<string> loops = TechLayout.Loops(layout);

            foreach (TechDef t in p.Techs)
            {
                string who = "Tech '" + t.Title + "' (" + t.Id + ")";
                if (!IdChars.IsMatch(t.Id ?? "")) err(who + ": the id should only use letters, digits, _ . or -.");
                if (p.Techs.Count(x => x.Id == t.Id) > 1) err(who + ": the id is used twice.");
                string owner;
                if (game.OtherTechOwner(t.Id, p.FolderPath, out owner))
                    err(who + ": the id is already used by " + owner + ". Colony tech ids must be unique across every add-on.");
                else if (!(t.Id ?? "").StartsWith(p.FolderName, StringComparison.OrdinalIgnoreCase))
                    tip(who + ": start the id with your add-on's name (e.g. " + p.FolderName + "_" + t.Id
                        + ") so no other add-on can clash with it.");
                if (string.IsNullOrWhiteSpace(t.Title)) err(who + ": give it a title.");

                foreach (string parent in t.ParentList)
                {
                    // A node naming itself is reported as such and not also looked up in ids.
                    if (parent == t.Id) err(who + ": it names itself as a parent.");
                    else if (!ids.Contains(parent))
                        err(who + ": the parent '" + parent + "' isn't a colony tech node (not in the Core, your add-on or another installed add-on).");
                }
                // loops holds the id of each node whose parent chain returns to itself.
                if (loops.Contains(t.Id))
                    err(who + ": its parents lead back to itself (a loop). The game ignores one of the links.");

                // Only manually placed nodes are checked for negative column or row.
                if (!t.AutoPosition)
                {
                    if (t.Column < 0 || t.Row < 0)
                        warn(who + ": column and row below 0 put it left of or above the Core's nodes.");
                }
                // The layout node is found by reference to this TechDef.
                TechLayoutNode me = layout.FirstOrDefault(x => x.Def == t);
                if (me != null)
                {
                    // Two nodes clash when both column and row differ by less than 0.5. So (2, 3)
                    // and (2.4, 3.2) clash, but (2, 3) and (2.5, 3) don't. Only the first clash is
                    // named, and each node of the pair reports it.
                    const float Near = 0.5f;
                    TechLayoutNode clash = layout.FirstOrDefault(x =>
                        x != me && Math.Abs(x.Column - me.Column) < Near && Math.Abs(x.Row - me.Row) < Near);
                    if (clash != null)
                        warn(who + ": it sits on top of '" + clash.Title + "' in the tree. Move one of them (or use Auto position).");
                }

                // Icons are looked up the same way as for structures and reskins.
                if (!string.IsNullOrWhiteSpace(t.Icon) && !game.TextureExists(t.Icon, p))
                    warn(who + ": the icon '" + t.Icon + "' isn't in the add-on folder.");
            }
        }
    }
}
