// Stand-in for Risk of Rain 2's orbs (the game can't be had here): OrbManager ticks each orb added,
// from its origin to its target over its duration, and calls OnArrival when it lands.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        public float age;

        public virtual void Begin()
        {
        }

        public virtual void OnArrival()
        {
        }
    }

    public class OrbManager : MonoBehaviour
    {
        private static OrbManager current;
        private readonly List<Orb> orbs = new List<Orb>();

        public static OrbManager instance => current ? current : current = new GameObject("OrbManager").AddComponent<OrbManager>();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orbs.Add(orb);
        }

        private void FixedUpdate()
        {
            foreach (Orb orb in orbs.ToArray())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age < orb.duration) continue;
                orbs.Remove(orb);
                orb.OnArrival();
            }
        }
    }
}
