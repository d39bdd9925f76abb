/*
 * Spawns a prefab at a hand and, each LateUpdate, keeps it ahead units beyond the hand along the
 * line from the hand's parent to the hand. Without a parent, or when the two coincide, it sits on
 * the hand, and once the hand is gone it stops moving. The object is not parented to the hand.
 */
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
    public class HeldAhead : MonoBehaviour
    {
        public static GameObject Hold(GameObject prefab, Transform hand, float ahead)
        {
            if (!prefab || !hand) return null;
            GameObject held = Object.Instantiate(prefab, hand.position, Quaternion.identity);
            HeldAhead component = held.AddComponent<HeldAhead>();
            component.hand = hand;
            component.from = hand.parent;
            component.ahead = ahead;
            component.Place();
            return held;
        }

        private Transform hand;
        private Transform from;
        private float ahead;

        private void Place()
        {
            if (!hand) return;
            Vector3 hanging = from ? hand.position - from.position : Vector3.zero;
            transform.position = hand.position + (hanging.sqrMagnitude > 0.0001f ? hanging.normalized * ahead : Vector3.zero);
        }

        private void LateUpdate()
        {
            Place();
        }
    }
}
