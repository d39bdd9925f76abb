/*
 * Creates four buffs through Content, each with no icon, the same gold HUD colour and isHidden
 * set, so none appears on the HUD.
 */
using NarutoSixPathsMod.Modules;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoBuffs
    {
        public static BuffDef slowedBuff;
        public static BuffDef ashuraBuff;
        public static BuffDef orbBuff;
        public static BuffDef bijuuBuff;

        public static void Init(AssetBundle assetBundle)
        {
            Color hudColor = new Color(1f, 0.78f, 0.25f);
            slowedBuff = Content.CreateAndAddBuff("NarutoSixPathsSlowed", null, hudColor, false, false);
            slowedBuff.isHidden = true;
            ashuraBuff = Content.CreateAndAddBuff("NarutoSixPathsAshura", null, hudColor, false, false);
            ashuraBuff.isHidden = true;
            // Unlike the slowed and ashura buffs, the orb and bijuu buffs pass true for the first
            // flag given to CreateAndAddBuff.
            orbBuff = Content.CreateAndAddBuff("NarutoSixPathsOrbHits", null, hudColor, true, false);
            orbBuff.isHidden = true;
            bijuuBuff = Content.CreateAndAddBuff("NarutoSixPathsBijuuChakra", null, hudColor, true, false);
            bijuuBuff.isHidden = true;
        }
    }
}
