/*
 * Creates and registers four hidden gold buffs at startup and keeps them in static fields for
 * skill code to apply and count. The four differ only in name and in the fourth argument, which is
 * true for the orb and bijuu buffs.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths
{
    public static class NarutoBuffs
    {
        public static BuffDef slowedBuff;
        public static BuffDef ashuraBuff;
        public static BuffDef  orbBuff;
        public static BuffDef bijuuBuff;
        public static void Init(AssetBundle assetBundle)
        {
            Color gold = new Color(1.0f, 0.78f, 0.25f);
            slowedBuff = Modules.Content.CreateAndAddBuff(
                "NarutoSixPathsSlowed",
                null,
                gold,
                false,
                false);
            // isHidden keeps the buff off the HUD, so no icon is needed and null is passed for it.
            slowedBuff.isHidden = true;                     

            ashuraBuff = Modules.Content.CreateAndAddBuff(
                "NarutoSixPathsAshura",
                null,
                gold,
                false,
                false);
            ashuraBuff.isHidden = true;

            orbBuff = Modules.Content.CreateAndAddBuff(
                "NarutoSixPathsOrbHits",
                null,
                gold,
                true, false);
            orbBuff.isHidden = true;

            bijuuBuff = Modules.Content.CreateAndAddBuff(
                "NarutoSixPathsBijuuChakra",
                null,
                gold,
                true,
                false);
            bijuuBuff.isHidden = true;
        }
    }
}
