/*
 * Holds a colony spawn point record and a static switch for infinite resources, with no behaviour
 * of its own.
 */
using UnityEngine;

namespace ConstellationColonies
{
  public struct ColonySpawnPoint
  {
    public string Name;
    public PlacedObjectData Building;
    public Vector3 Position;

    public Quaternion Rotation;
    public double Latitude;
    public double Longitude;
    public double Altitude;
    public CelestialBody Body;
  }

  public static class ColonyCheats
  {
    public static bool InfiniteResources;
  }
}
