/*
 * Holds one placed object's world, position, orientation, size and colour, plus a scene object
 * reference that is never saved. Save writes it to an OBJECT config node, using invariant-culture
 * round-trip text for numbers. For structure shapes it also writes model scale, the grounding
 * flag, crew and resources. Load builds a fresh object and copies back whichever keys are present;
 * a missing key keeps the field's initial value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ConstellationColonies
{
    public class PlacedObjectData
    {
        /// <summary>
        /// Every construction gets a new id, and Load overwrites it only when the node has an "id"
        /// key.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string ColonyId = "";
        public string Shape = "Cube";
        public string Body = "Kerbin";
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public float Heading;
        public float Pitch;
        public float Roll;
        public float Size = 2f;
        public float ModelScale;
        public bool NeedsGrounding;
        public Color Color = Color.white;
        public readonly ColonyResourceStore Resources = new ColonyResourceStore();
        public readonly List<string> Crew = new List<string>();

        [NonSerialized]
        public GameObject Instance;

        public ConfigNode Save()
        {
            var n = new ConfigNode("OBJECT");
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            n.AddValue("id", Id);
            n.AddValue("colony", ColonyId);
            n.AddValue("shape", Shape);
            n.AddValue("body", Body);
            // "R" with the invariant culture keeps the exact value and a dot decimal separator,
            // whatever the player's locale.
            n.AddValue("lat", Latitude.ToString("R", inv));
            n.AddValue("lon", Longitude.ToString("R", inv));
            n.AddValue("alt", Altitude.ToString("R", inv));
            n.AddValue("heading", Heading.ToString("R", inv));
            // Zero pitch and roll are not written. Load then leaves them at their default of 0, so
            // the result is the same.
            if (Pitch != 0) n.AddValue("pitch", Pitch.ToString("R", inv));
            if (Roll != 0) n.AddValue("roll", Roll.ToString("R", inv));
            n.AddValue("size", Size.ToString("R", inv));
            n.AddValue("color", ConfigNode.WriteColor(Color));
            // Non-structure shapes drop crew, resources, model scale and grounding on save, so
            // those come back empty or default after a reload.
            if (ColonyObjectFactory.IsStructure(Shape))
            {
                n.AddValue("modelScale", ModelScale.ToString("R", inv));
                if (NeedsGrounding) n.AddValue("ground", "True");
                foreach (var person in Crew) n.AddValue("crew", person);
                Resources.Save(n);
            }
            return n;
        }

        public static PlacedObjectData Load(ConfigNode n)
        {
            var o = new PlacedObjectData();
            n.TryGetValue("id", ref o.Id);
            n.TryGetValue("colony", ref o.ColonyId);
            n.TryGetValue("shape", ref o.Shape);
            n.TryGetValue("body", ref o.Body);
            n.TryGetValue("lat", ref o.Latitude);
            n.TryGetValue("lon", ref o.Longitude);
            n.TryGetValue("alt", ref o.Altitude);
            n.TryGetValue("heading", ref o.Heading);
            n.TryGetValue("pitch", ref o.Pitch);
            n.TryGetValue("roll", ref o.Roll);
            n.TryGetValue("size", ref o.Size);
            n.TryGetValue("color", ref o.Color);
            n.TryGetValue("modelScale", ref o.ModelScale);
            n.TryGetValue("ground", ref o.NeedsGrounding);
            // Empty crew entries are skipped, so a blank value does not add a nameless crew
            // member.
            foreach (var person in n.GetValues("crew"))
                if (!string.IsNullOrEmpty(person)) o.Crew.Add(person);
            o.Resources.Load(n, false);
            return o;
        }
    }
}
