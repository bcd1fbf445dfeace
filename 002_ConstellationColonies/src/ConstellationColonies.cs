using System;
using System.Collections.Generic;
using System.Globalization;
using Expansions;
using Expansions.Missions;
using UnityEngine;
using UnityEngine.UI;

namespace ConstellationColonies
{
    /// <summary>Where a wall or a roof can be joined to: a point and which way it faces, as listed in the file.</summary>
    public class SnapNode
    {
        public Vector3 Position;
        public Vector3 Direction;
        public string Name = "";
    }

    /// <summary>
    /// The nodes a placed thing offers for other things to join to. A structure lists its own in the file; anything
    /// else is a box, and its faces are worked out from its size. Positions are in the part's own space, before its
    /// rotation is applied.
    /// </summary>
    public static class ColonyNodes
    {
        /// <summary>How high above the bottom of a box the nodes on its sides sit.</summary>
        private const float SideHeight = 0.15f;

        /// <summary>How close another node has to be for two things to count as joined there.</summary>
        private const float JoinDistance = 0.20f;

        /// <summary>
        /// Each call returns a new list, so callers may change it. Positions come back in the
        /// part's own space, already scaled by its size.
        /// </summary>
        public static List<SnapNode> For(string shape, float size)
        {
            Vector3 ext = ColonyObjectFactory.Extents(shape, size) * 0.5f;
            List<SnapNode> list = new List<SnapNode>();
            StructureDefinition d = ColonyObjectFactory.StructureFor(shape);
            if (d != null && d.Nodes.Count > 0)
            {
                foreach (SnapNode n in d.Nodes)
                {
                    // A file node's position is in half-sizes of the part, so the position is
                    // scaled but the direction is not. A node at (1, 0, 0) on a part 4 wide lands
                    // at x = 2.
                    list.Add(new SnapNode { Name = n.Name, Position = Vector3.Scale(n.Position, ext), Direction = n.Direction });
                }
                return list;
            }

            // Nothing defines this, so the nodes are the six faces of a box the size of the part.
            float sideY = -ext.y + Mathf.Min(SideHeight, ext.y);
            list.Add(new SnapNode { Name = "top", Position = new Vector3(0f, ext.y, 0f), Direction = Vector3.up });
            list.Add(new SnapNode { Name = "bottom", Position = new Vector3(0f, -ext.y, 0f), Direction = Vector3.down });
            // Side nodes sit SideHeight above the bottom, or at mid-height on a box shorter than
            // twice that. For a box 0.2 high, sideY = -0.1 + 0.1 = 0.
            list.Add(new SnapNode { Name = "right", Position = new Vector3(ext.x, sideY, 0f), Direction = Vector3.right });
            list.Add(new SnapNode { Name = "left", Position = new Vector3(-ext.x, sideY, 0f), Direction = Vector3.left });
            list.Add(new SnapNode { Name = "front", Position = new Vector3(0f, sideY, ext.z), Direction = Vector3.forward });
            list.Add(new SnapNode { Name = "back", Position = new Vector3(0f, sideY, -ext.z), Direction = Vector3.back });
            return list;
        }

        /// <summary>Where a node is in the world, for a placed object, given how it is pitched and turned.</summary>
        public static Vector3 WorldPosition(PlacedObjectData o, SnapNode n)
        {
            // The rotation is applied but not the object's scale, because For has already scaled
            // the position.
            Transform t = o.Instance.transform;
            return t.position + t.rotation * n.Position;
        }

        /// <summary>Which way a node is facing in the world.</summary>
        public static Vector3 WorldDirection(PlacedObjectData o, SnapNode n)
        {
            return o.Instance.transform.rotation * n.Direction;
        }

        /// <summary>True if a node of some other thing in the same colony is already at this point.</summary>
        public static bool IsUsed(ColonyScenario scenario, PlacedObjectData owner, Vector3 point)
        {
            // If the owner's colony id matches no colony, nothing counts as used.
            ColonyData c = null;
            foreach (ColonyData x in scenario.Colonies)
            {
                if (x.Id == owner.ColonyId)
                {
                    c = x;
                    break;
                }
            }
            if (c == null)
            {
                return false;
            }
            // Squared distances are compared, so 0.20 becomes 0.04.
            float joinSqr = JoinDistance * JoinDistance;
            foreach (PlacedObjectData o in scenario.ObjectsIn(c))
            {
                // The owner's own nodes never count. An object with no instance has no transform
                // to place its nodes.
                if (o == owner || o.Instance == null)
                {
                    continue;
                }
                Vector3 e = ColonyObjectFactory.Extents(o.Shape, o.Size);
                // This is a cheap test on the object's centre before each node is worked out. The
                // allowance is half the box diagonal plus the join distance.
                float reach = e.magnitude * 0.5f + JoinDistance;
                if ((o.Instance.transform.position - point).sqrMagnitude > reach * reach)
                {
                    continue;
                }
                foreach (SnapNode n in For(o.Shape, o.Size))
                {
                    if ((WorldPosition(o, n) - point).sqrMagnitude < joinSqr)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>'x, y, z, dx, dy, dz' from a file. The node is named by its number.</summary>
        public static SnapNode Parse(string value, int index)
        {
            // Fewer than six fields gives null. Fields past the sixth are ignored.
            string[] parts = value.Split(',');
            if (parts.Length < 6)
            {
                return null;
            }
            float[] v = new float[6];
            for (int i = 0; i < 6; i++)
            {
                // The invariant culture makes "1.5" parse the same whatever the player's locale.
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    return null;
                }
            }
            Vector3 dir = new Vector3(v[3], v[4], v[5]);
            // A zero direction can't be normalized. This rejects any direction shorter than 0.001.
            if (dir.sqrMagnitude < 0.000001f)
            {
                return null;
            }
            return new SnapNode { Name = "node " + index, Position = new Vector3(v[0], v[1], v[2]), Direction = dir.normalized };
        }
    }
}
