using KizunaMod.Ichiraku;
using NarutoSixPathsMod.Modules;
using R2API;
using RoR2;
using UnityEngine;
using Language = NarutoSixPathsMod.Modules.Language;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // Items dropped by the Six Paths rival on the last fight. Both are the Naruto Sage's
    // passives lent to whoever carries them:
    //   - Truth-Seeking Orbs (Gudodama): the black orbs at his back throw at enemies
    //     struck. At level III every 9th throw is instead a big blast.
    //   - Kurama's Tails: every 4th hit lights a tail (9 at most); Special with 3 or more
    //     fires a Tailed Beast Ball and spends them. At 9 the ball stuns and burns.
    public static class SixPathsItems
    {
        /// <summary>
        /// Every token is this prefix, the item key and a suffix, e.g.
        /// QUANENIA_NARUTOSIXPATHS_ITEM_GUDODAMA_NAME. CreateItem and AddTokens build the same
        /// strings, so a changed key must change in both.
        /// </summary>
        public const string TOKEN = "QUANENIA_NARUTOSIXPATHS_ITEM_";

        public static ItemDef gudodama;
        public static ItemDef kuramaTails;
        // The rival Six Paths boss's drop: one of these at a time.
        public static ExplicitPickupDropTable dropTable;

        // Our own strikes must not re-trigger the passives (indirect damage is untyped, so
        // it would arm orbs off a tail ball and re-proc it).
        internal static bool firing;

        public static void Init(AssetBundle bundle)
        {
            gudodama = CreateItem("NarutoSixPathsGudodama", "GUDODAMA",
                Icon(bundle, "texNarutoSixPathsItemGudodamaIcon", "texNarutoSixPathsPassiveIcon"), OrbPickup(),
                ItemTag.Damage, ItemTag.CannotCopy);
            kuramaTails = CreateItem("NarutoSixPathsKuramaTails", "KURAMATAILS",
                Icon(bundle, "texNarutoSixPathsItemKuramaTailsIcon", "texNarutoSixPathsKuramaTailsIcon"), BallPickup(),
                ItemTag.Damage, ItemTag.CannotCopy);

            // Both item defs must exist before the tables and hooks below use them.
            GudodamaItem.Init(bundle);
            KuramaTailsItem.Init(bundle);

            dropTable = Table("dtNarutoSixPathsRival", gudodama, kuramaTails);

            // The hooks are added on every call, so Init must run only once or each hit would
            // count twice.
            CharacterBody.onBodyInventoryChangedGlobal += OnInventoryChanged;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            AddTokens();
        }

        // An item that doesn't find its own icon falls back to the given one rather than showing blank.
        private static Sprite Icon(AssetBundle bundle, string name, string fallback)
        {
            Sprite sprite = bundle.LoadAsset<Sprite>(name);
            // LoadAsset gives null for a missing name. The fallback may be missing too, and
            // CreateItem then logs a warning.
            return sprite ? sprite : bundle.LoadAsset<Sprite>(fallback);
        }

        private static ExplicitPickupDropTable Table(string name, ItemDef one, ItemDef other)
        {
            ExplicitPickupDropTable table = ScriptableObject.CreateInstance<ExplicitPickupDropTable>();
            table.name = name;
            // Nothing in a scene references this table, so without the flag an unused-asset unload
            // could free it.
            table.hideFlags = HideFlags.DontUnloadUnusedAsset;
            table.canDropBeReplaced = false;
            // Equal weights of 1 give each item a 50% chance.
            table.pickupEntries = new ExplicitPickupDropTable.PickupDefEntry[]
            {
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = one, pickupWeight = 1f },
                new ExplicitPickupDropTable.PickupDefEntry { pickupDef = other, pickupWeight = 1f }
            };
            return table;
        }

        private static void OnInventoryChanged(CharacterBody body)
        {
            if (!body || !body.inventory) return;
            // A count of 0 removes the behaviour, which is how dropping the last copy turns the
            // passive off.
            body.AddItemBehavior<GudodamaItem.Behavior>(body.inventory.GetItemCountEffective(gudodama));
            body.AddItemBehavior<KuramaTailsItem.Behavior>(body.inventory.GetItemCountEffective(kuramaTails));
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // firing is set while the items' own blasts fire, so their damage never feeds back
            // into orbs or tails.
            if (firing || report == null || !report.attackerBody || !report.victimBody) return;
            if (report.attackerBody == report.victimBody) return;
            // Hits with no proc coefficient, such as pure damage over time, never throw orbs or
            // light tails.
            if (report.damageInfo == null || report.damageInfo.procCoefficient <= 0f) return;

            GudodamaItem.Behavior orbs =
                report.attackerBody.GetComponent<GudodamaItem.Behavior>();
            if (orbs) orbs.Hit(report.victimBody);

            KuramaTailsItem.Behavior tails =
                report.attackerBody.GetComponent<KuramaTailsItem.Behavior>();
            if (tails) tails.Hit();
        }

        private static ItemDef CreateItem(string name, string token, Sprite icon, GameObject model,
            params ItemTag[] tags)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = TOKEN + token + "_NAME";
            def.pickupToken = TOKEN + token + "_PICKUP";
            def.descriptionToken = TOKEN + token + "_DESC";
            def.loreToken = TOKEN + token + "_LORE";
            KizunaTier.Assign(def);
            def.pickupIconSprite = icon;
            def.pickupModelPrefab = model;
            def.canRemove = true;
            def.hidden = false;
            def.tags = tags;
            def.requiredExpansion = KizunaMod.KizunaExpansion.def;
            if (!icon) Log.Warning($"item {name}: no icon in the bundle");
            Content.AddItemDef(def);
            return def;
        }

        // ------------------------------------------------ what lies on the remote --

        // The pickup models are built from the shapes in SpVfx. The orbs are what they are
        // in fight and as a drop: the black spheres, one in the middle and two a little
        // behind and to the sides.
        private static GameObject OrbPickup()
        {
            // The holder is inactive, so the pieces built under it stay dormant until cloned.
            // Destroying it afterwards also removes the scratch root, and only the clone is kept.
            GameObject holder = new GameObject("NarutoSixPathsGudodamaPickupHolder"); holder.SetActive(false);
            GameObject root = new GameObject("NarutoSixPathsGudodamaPickup");
            root.transform.SetParent(holder.transform, false);
            for (int i = 0; i < 3; i++)
            {
                // The first orb is the large middle one at 0.32. The other two are 0.20, at x
                // -0.42 and +0.42, raised 0.28 and set back 0.10.
                GameObject orb = SpVfx.Ball(SpVfx.Look.Orb, root.transform, i == 0 ? 0.32f : 0.20f);
                if (orb) orb.transform.localPosition =
                    i == 0 ? Vector3.zero : new Vector3(i == 1 ? -0.42f : 0.42f, 0.28f, -0.10f);
            }
            Frame(root, 1f);
            GameObject pickup = PrefabAPI.InstantiateClone(root, "NarutoSixPathsGudodamaPickup", false);
            Object.Destroy(holder);
            return pickup;
        }

        private static GameObject BallPickup()
        {
            GameObject holder = new GameObject("NarutoSixPathsKuramaTailsPickupHolder"); holder.SetActive(false);
            GameObject root = new GameObject("NarutoSixPathsKuramaTailsPickup");
            root.transform.SetParent(holder.transform, false);
            GameObject ball = SpVfx.Ball(SpVfx.Look.Bijuu, root.transform, 0.36f);
            // A ball with no children is treated as nothing loaded.
            if (!ball || ball.transform.childCount == 0)
            {
                // No placeholder was loaded — use the boss's own chakra mass as the model, so
                // the drop is the Bijūdama it fires rather than a grey lump.
                if (KuramaMode.KuramaContent.ballPrefab)
                {
                    // DestroyImmediate, not Destroy, because a deferred destroy would still be in
                    // the hierarchy when root is cloned below.
                    if (ball) Object.DestroyImmediate(ball);
                    ball = Object.Instantiate(KuramaMode.KuramaContent.ballPrefab, root.transform, false);
                    ball.transform.localScale = Vector3.one * 0.8f;
                }
            }
            Frame(root, 1f);
            GameObject pickup = PrefabAPI.InstantiateClone(root, "NarutoSixPathsKuramaTailsPickup", false);
            Object.Destroy(holder);
            return pickup;
        }

        // What the pickup panel looks at and from — the model is fitted to the signpost from
        // these, not from its own size.
        private static void Frame(GameObject root, float size)
        {
            GameObject focus = new GameObject("FocusPoint"); focus.transform.SetParent(root.transform, false);
            GameObject camera = new GameObject("CameraPosition"); camera.transform.SetParent(root.transform, false);
            // With size 1 the camera sits 0.35 up and 2.2 back, and zoom runs from 1.2 to 4.
            camera.transform.localPosition = new Vector3(0f, size * 0.35f, -size * 2.2f);
            ModelPanelParameters parameters = root.AddComponent<ModelPanelParameters>();
            parameters.focusPointTransform = focus.transform;
            parameters.cameraPositionTransform = camera.transform;
            parameters.modelRotation = Quaternion.identity;
            parameters.minDistance = size * 1.2f;
            parameters.maxDistance = size * 4f;
        }

        private static void AddTokens()
        {
            string o = TOKEN + "GUDODAMA_";
            string k = TOKEN + "KURAMATAILS_";

            Language.Add(o + "NAME", "Truth-Seeking Orbs");
            Language.Add(o + "PICKUP", "Black orbs float at your back. Hitting an enemy throws one at it.");
            // These numbers mirror GudodamaItem's constants: 400% and 550% are damage 4 and 5.5,
            // 4m is radius, 3s is returnTime, once a second is every, and 2500% in 8m is the big
            // throw. Change both together.
            Language.Add(o + "DESC", "<style=cIsDamage>3 black orbs</style> float at your back. Hitting an enemy throws one at it (once a second at most): " +
                "<style=cIsDamage>400%</style> base damage in <style=cIsDamage>4m</style>; it comes back in <style=cIsUtility>3s</style>." +
                "\n<style=cStack>Level II:</style> <style=cIsDamage>5 orbs</style>, <style=cIsDamage>550%</style>." +
                "\n<style=cStack>Level III:</style> <style=cIsDamage>9 orbs</style>, and every <style=cIsDamage>9th</style> one thrown is a great one: <style=cIsDamage>2500%</style> in <style=cIsDamage>8m</style>.");
            Language.Add(o + "LORE", "Nine black spheres of every nature at once, Yin and Yang made one. They float at the Sage's back and take any shape he asks: a staff, a shield, a rain of fire. Whoever carries these has a few of them, and they still answer the hand that strikes.");

            Language.Add(k + "NAME", "Kurama's Tails");
            Language.Add(k + "PICKUP", "Your hits light the fox's tails. Your Special pours them into a Tailed Beast Ball.");
            Language.Add(k + "DESC", "Every <style=cIsDamage>4 hits</style> lights one of <style=cIsDamage>Kurama's tails</style> (9 at most). Using your <style=cIsUtility>Special skill</style> " +
                "with <style=cIsDamage>3 or more</style> also fires a <style=cIsDamage>Tailed Beast Ball</style> where you aim: <style=cIsDamage>400%</style> per tail in <style=cIsDamage>4m</style> +<style=cIsDamage>1m</style> per tail, spending them." +
                "\n<style=cStack>Level II:</style> <style=cIsDamage>550%</style> per tail." +
                "\n<style=cStack>Level III:</style> with all <style=cIsDamage>9</style>, it <style=cIsUtility>stuns for 2s</style> and leaves the ground <style=cIsDamage>burning</style> (<style=cIsDamage>300%</style> per second).");
            Language.Add(k + "LORE", "Nine tails of chakra, lit one by one as the fight goes on, the fox's patience running out with each. When they're all burning there's only one thing Kurama ever wants to do with them.");

            // The items' words in Spanish.
            foreach (string culture in new[] { "es-419", "es-ES" })
            {
                // Both Spanish cultures get the same text.
                Language.Add(o + "NAME", "Esferas de la Verdad", culture);
                Language.Add(o + "PICKUP", "Esferas negras flotan a tu espalda. Golpear a un enemigo le lanza una.", culture);
                Language.Add(o + "DESC", "<style=cIsDamage>3 esferas negras</style> flotan a tu espalda. Golpear a un enemigo le lanza una (como mucho una por segundo): " +
                    "<style=cIsDamage>400 %</style> de daño base en <style=cIsDamage>4 m</style>; vuelve en <style=cIsUtility>3 s</style>." +
                    "\n<style=cStack>Nivel II:</style> <style=cIsDamage>5 esferas</style>, <style=cIsDamage>550 %</style>." +
                    "\n<style=cStack>Nivel III:</style> <style=cIsDamage>9 esferas</style>, y cada <style=cIsDamage>9.ª</style> que lanzas es una grande: <style=cIsDamage>2500 %</style> en <style=cIsDamage>8 m</style>.", culture);
                Language.Add(o + "LORE", "Nueve esferas negras de todas las naturalezas a la vez, el Yin y el Yang hechos uno. Flotan a la espalda del Sabio y toman la forma que les pida: un bastón, un escudo, una lluvia de fuego. Quien lleve esto tiene unas pocas, y aún responden a la mano que golpea.", culture);

                Language.Add(k + "NAME", "Colas de Kurama", culture);
                Language.Add(k + "PICKUP", "Tus golpes encienden las colas del zorro. Tu especial las vuelca en una Bijūdama.", culture);
                Language.Add(k + "DESC", "Cada <style=cIsDamage>4 golpes</style> se enciende una de las <style=cIsDamage>colas de Kurama</style> (9 como mucho). Usar tu <style=cIsUtility>habilidad especial</style> " +
                    "con <style=cIsDamage>3 o más</style> dispara además una <style=cIsDamage>Bijūdama</style> a la mira: <style=cIsDamage>400 %</style> por cola en <style=cIsDamage>4 m</style> +<style=cIsDamage>1 m</style> por cola, y las gasta." +
                    "\n<style=cStack>Nivel II:</style> <style=cIsDamage>550 %</style> por cola." +
                    "\n<style=cStack>Nivel III:</style> con las <style=cIsDamage>9</style>, <style=cIsUtility>aturde 2 s</style> y deja el suelo <style=cIsDamage>ardiendo</style> (<style=cIsDamage>300 %</style> por segundo).", culture);
                Language.Add(k + "LORE", "Nueve colas de chakra que se encienden una a una según avanza la pelea, y con cada una se le acaba la paciencia al zorro. Cuando arden todas, Kurama solo quiere hacer una cosa con ellas.", culture);
            }
        }
    }
}
