// Working replacement for KizunaMod (the maker's other mod, not to be had here): the BepInEx
// plug-in ("com.Quanenia.KizunaMod", which the Six Paths plug-in hard-depends on). It ticks the
// bonds each fixed step, watches for the rival's defeat and adds its content: the Kizuna expansion
// and Ichiraku's item tier.
using System.Collections;
using BepInEx;
using KizunaMod.Ichiraku;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace KizunaMod
{
    [BepInPlugin("com.Quanenia.KizunaMod", "KizunaMod", "1.0.0")]
    public class KizunaPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            RoR2Application.onFixedUpdate += Kizuna.Tick;
            GlobalEventManager.onCharacterDeathGlobal += KizunaRivals.OnDeath;
            ContentManager.collectContentPackProviders += add => add(new KizunaContent());
            LanguageAPI.Add(KizunaExpansion.def.nameToken, "Kizuna");
            LanguageAPI.Add(KizunaExpansion.def.descriptionToken, "Bonds between heroes, their rivals and Ichiraku's dishes.");
        }
    }

    public static class KizunaExpansion
    {
        public static readonly ExpansionDef def = Make();

        static ExpansionDef Make()
        {
            ExpansionDef expansion = ScriptableObject.CreateInstance<ExpansionDef>();
            expansion.name = "KizunaExpansion";
            expansion.nameToken = "KIZUNAMOD_EXPANSION_NAME";
            expansion.descriptionToken = "KIZUNAMOD_EXPANSION_DESCRIPTION";
            return expansion;
        }
    }

    class KizunaContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();

        public string identifier => "com.Quanenia.KizunaMod";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.identifier = identifier;
            pack.expansionDefs.Add(new[] { KizunaExpansion.def });
            pack.itemTierDefs.Add(new[] { KizunaTier.def });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
