// Working replacement for R2API's RecalculateStatsAPI (the real R2API isn't served here): after the
// body's own RecalculateStats (through On.RoR2.CharacterBody.RecalculateStats), every
// GetStatCoefficients handler fills one StatHookEventArgs, applied as R2API documents it:
// ARMOR + armorAdd, DAMAGE ~ BASE * (MULT + damageMultAdd), MOVE_SPEED ~ BASE * (MULT +
// moveSpeedMultAdd) / (REDUCTION + moveSpeedReductionMultAdd) (the body's own multipliers taken as 1),
// moveSpeedRootCount > 0 roots the body.
using System;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs : EventArgs
        {
            public float armorAdd;
            public float damageMultAdd;
            public float moveSpeedMultAdd;
            public float moveSpeedReductionMultAdd;
            public int moveSpeedRootCount;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        private static StatHookEventHandler handlers;
        private static bool hooked;

        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                if (!hooked)
                {
                    hooked = true;
                    On.RoR2.CharacterBody.RecalculateStats += Apply;
                }
                handlers += value;
            }
            remove => handlers -= value;
        }

        private static void Apply(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);
            if (handlers == null) return;
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(self, args);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e);
                }
            }

            self.armor += args.armorAdd;
            self.damage += (self.baseDamage + self.levelDamage * (self.level - 1f)) * args.damageMultAdd;
            if (args.moveSpeedRootCount > 0)
            {
                self.moveSpeed = 0f;
                self.acceleration = 80f;
                return;
            }
            float speed = (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
            self.moveSpeed *= speed;
            self.acceleration *= speed;
        }
    }
}
