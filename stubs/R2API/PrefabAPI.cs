// Working replacement for R2API's PrefabAPI (the real R2API isn't served here): a clone kept as an
// inert asset under StandIn.Engine.AssetRoot, so none of its components tick.
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = Object.Instantiate(g, StandIn.Engine.AssetRoot.transform);
            clone.name = nameToSet;
            return clone;
        }
    }
}
