/*
 * A persistent record of one connection inside a colony, between two placed objects or between an
 * object and a vessel end, with a per-resource transfer mode. Save and Load round-trip it through
 * a LINK ConfigNode. The fields marked NonSerialized hold runtime-only state that is not written
 * by Save.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConstellationColonies
{
    public class ColonyLink
    {
        public const float MaxLength = 150f;     // metres between the two objects

        /// <summary>
        /// A fresh 32-hex-digit GUID without hyphens, which Load replaces when the node carries an
        /// id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string ColonyId = "";
        public LinkKind Kind;
        public string A = "";   // an object id
        public string B = "";   // an object id or a vessel end

        // Transfer per resource, keyed by resource name. Anything not listed
        // takes the resource's default (see ColonyVessels.DefaultMode).
        public readonly Dictionary<string, TransferMode> Modes = new Dictionary<string, TransferMode>();

        // The line drawn over the ground between A and B.
        [NonSerialized] public GameObject Visual;
        // Where the vessel end was last seen.
        [NonSerialized] public Vector3d LastVesselPos;
        /// <summary>
        /// Runtime only; not written by Save, so every loaded link starts at 0.
        /// </summary>
        [NonSerialized] public int Strikes;

        /// <summary>
        /// Whether B names a vessel end is decided by ColonyVessels, not by the link itself.
        /// </summary>
        public bool ToVessel { get { return ColonyVessels.IsVesselEnd(B); } }

        public TransferMode ModeFor(string resource)
        {
            TransferMode m;
            // An explicit entry always wins over the resource's default mode.
            return Modes.TryGetValue(resource, out m) ? m : ColonyVessels.DefaultMode(resource);
        }

        public void SetMode(string resource, TransferMode m)
        {
            Modes[resource] = m;
        }

        public bool Touches(string objectId) { return A == objectId || B == objectId; }
        /// <summary>
        /// Order-independent, so A–B and B–A count as the same pair.
        /// </summary>
        public bool Joins(string x, string y) { return (A == x && B == y) || (A == y && B == x); }

        /// <summary>
        /// Every kind other than Wire is named "cable".
        /// </summary>
        public static string KindName(LinkKind k) { return k == LinkKind.Wire ? "wire" : "cable"; }

        // ---- Persistence ---------------------------------------------------

        public ConfigNode Save()
        {
            ConfigNode node = new ConfigNode("LINK");
            node.AddValue("id", Id);
            node.AddValue("colony", ColonyId);
            node.AddValue("kind", Kind.ToString());
            node.AddValue("a", A);
            node.AddValue("b", B);
            foreach (KeyValuePair<string, TransferMode> kv in Modes)
                node.AddValue("transfer", kv.Key + "," + kv.Value);   // name,value
            return node;
        }

        public static ColonyLink Load(ConfigNode n)
        {
            ColonyLink link = new ColonyLink();
            // Missing keys leave the field defaults in place, including the newly generated Id.
            n.TryGetValue("id", ref link.Id);
            n.TryGetValue("colony", ref link.ColonyId);
            n.TryGetValue("a", ref link.A);
            n.TryGetValue("b", ref link.B);
            string kind = n.GetValue("kind");
            // Save writes the enum name, so "Wire" round-trips; anything else, including a missing
            // kind, loads as Cable.
            link.Kind = kind == "Wire" ? LinkKind.Wire : LinkKind.Cable;
            foreach (string raw in n.GetValues("transfer"))
            {
                string[] p = raw.Split(new char[] { ',' });
                // Entries that don't split into exactly two parts, such as a resource name
                // containing a comma, are dropped.
                if (p.Length != 2) continue;
                // Enum.Parse throws on an unknown mode name, which is swallowed so that only that
                // entry is lost; a later duplicate name overwrites an earlier one.
                try { link.Modes[p[0].Trim()] = (TransferMode)Enum.Parse(typeof(TransferMode), p[1].Trim()); }
                catch (Exception) { }
            }
            return link;
        }
    }
}
