using System;

namespace ConstellationColonies
{
    // A colony the player founded, with its site and stocks, and how it is
    // saved to and loaded from a ConfigNode.
    public class ColonyData
    {
        /// <summary>
        /// Each new instance gets a fresh id. Load overwrites it, but a node without "id" keeps the
        /// new random one.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "Colony";
        public string Body = "";
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public float Radius = 100f;
        public double FoundedUT;

        // The vessel the colony is anchored to, and the last UT its
        // resources were advanced to.
        public string AnchorId = "";
        /// <summary>
        /// -1 marks a colony whose resources were never advanced.
        /// </summary>
        public double LastUpdateUT = -1;

        public int StorageVersion = 3;
        public readonly ColonyResourceStore Resources = new ColonyResourceStore();

        // What a structure left unconverted when a save last ended; saved only
        // when above zero.
        public double PendingScience;
        public double PendingFunds;

        public ConfigNode Save()
        {
            var n = new ConfigNode("COLONY");
            // Invariant culture with "R" writes doubles that read back exactly, whatever the
            // player's locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            n.AddValue("id", Id);
            n.AddValue("name", Name);
            n.AddValue("body", Body);
            n.AddValue("lat", Latitude.ToString("R", inv));
            n.AddValue("lon", Longitude.ToString("R", inv));
            n.AddValue("alt", Altitude.ToString("R", inv));
            n.AddValue("radius", Radius.ToString("R", inv));
            n.AddValue("founded", FoundedUT.ToString("R", inv));
            n.AddValue("anchor", AnchorId);
            n.AddValue("lastUpdate", LastUpdateUT.ToString("R", inv));
            n.AddValue("storage", StorageVersion);
            // Zero is not written; a missing key loads as 0.
            if (PendingScience > 0) n.AddValue("pendingScience", PendingScience.ToString("R", inv));
            if (PendingFunds > 0) n.AddValue("pendingFunds", PendingFunds.ToString("R", inv));
            Resources.Save(n);
            return n;
        }

        public static ColonyData Load(ConfigNode n)
        {
            var c = new ColonyData();
            // TryGetValue leaves the field's default when the key is absent.
            n.TryGetValue("id", ref c.Id);
            n.TryGetValue("name", ref c.Name);
            n.TryGetValue("body", ref c.Body);
            n.TryGetValue("lat", ref c.Latitude);
            n.TryGetValue("lon", ref c.Longitude);
            n.TryGetValue("alt", ref c.Altitude);
            n.TryGetValue("radius", ref c.Radius);
            n.TryGetValue("founded", ref c.FoundedUT);
            n.TryGetValue("anchor", ref c.AnchorId);
            n.TryGetValue("lastUpdate", ref c.LastUpdateUT);
            // A node without "storage" counts as version 1, while new colonies are saved as 3.
            c.StorageVersion = 1;
            n.TryGetValue("storage", ref c.StorageVersion);
            n.TryGetValue("pendingScience", ref c.PendingScience);
            n.TryGetValue("pendingFunds", ref c.PendingFunds);
            c.Resources.Load(n);
            return c;
        }

        // Transient: the zone's GameObject, not saved.
        [NonSerialized]
        public UnityEngine.GameObject Zone;
    }
}
