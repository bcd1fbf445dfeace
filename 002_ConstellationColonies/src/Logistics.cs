/*
 * Declares the link and transfer-mode choices used by colony logistics.
 */
using UnityEngine;

namespace ConstellationColonies
{
  public enum LinkKind { Cable, Wire }
  public enum TransferMode { Hold, Load, Unload }
}
