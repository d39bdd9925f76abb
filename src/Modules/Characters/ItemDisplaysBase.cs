/*
 * Builds a character's item display rule set: SetItemDisplays wraps the subclass's
 * SetItemDisplayRules between ItemDisplays.LazyInit and DisposeWhenDone, then copies the filled
 * list into keyAssetRuleGroups, replacing what was there.
 */
using RoR2;
using System.Collections.Generic;

namespace NarutoSixPathsMod.Modules.Characters
{
    public abstract class ItemDisplaysBase
    {
        protected abstract void SetItemDisplayRules(List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRules);

        public void SetItemDisplays(ItemDisplayRuleSet itemDisplayRuleSet)
        {
            List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRules = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            ItemDisplays.LazyInit();

            SetItemDisplayRules(itemDisplayRules);

            itemDisplayRuleSet.keyAssetRuleGroups = itemDisplayRules.ToArray();

            ItemDisplays.DisposeWhenDone();
        }
    }
}
