// Starts the plug-in in the stand-in game: loads KizunaMod's replacement and the plug-in as BepInEx does,
// lets the game load the content, prints what the plug-in registered, then spawns the survivor (with the
// picks given first) with a few monsters in front, plays the inputs given on the command line (see
// StandIn.Host.Play; `rival` starts KizunaMod's rival fight in front of him) and prints what happened
// and what the HUD shows.
using System;
using System.Linq;
using KizunaMod;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Console = System.Console;

const string bodyName = "QuaneniaNarutoSixPathsBody";
const string usage = "Usage: dotnet run --project example -- [pick:NAME ...] STEP ...   STEP: primary | secondary | utility | special | jump | sprint"
    + " | key:KEY | hold:BUTTON:SECONDS | wait[:SECONDS] | move:X,Z | aim:X,Y,Z | give:ITEM[:N] | console:LINE | rival";
Host.Boot(typeof(R2API.PrefabAPI).Assembly, typeof(KizunaMod.Kizuna).Assembly, typeof(NarutoSixPathsMod.NarutoSixPathsPlugin).Assembly);

GameObject prefab = BodyCatalog.FindBodyPrefab(bodyName);
Console.WriteLine($"body: {prefab.name}, survivor: {SurvivorCatalog.FindSurvivorDefFromBody(prefab)?.cachedName}");
foreach (GenericSkill slot in prefab.GetComponents<GenericSkill>())
    Console.WriteLine($"  {slot.skillFamily.name}: {string.Join(", ", slot.skillFamily.variants.Select(v => v.skillDef.skillName))}");
ContentPack pack = ContentManager.allLoadedContentPacks.First(p => p.identifier == NarutoSixPathsMod.NarutoSixPathsPlugin.MODUID);
Console.WriteLine($"content: {pack.bodyPrefabs.Count} bodies, {pack.masterPrefabs.Count} masters, {pack.survivorDefs.Count} survivors, "
    + $"{pack.skillFamilies.Count} skill families, {pack.skillDefs.Count} skill defs, {pack.entityStateTypes.Count} states, {pack.buffDefs.Count} buffs, "
    + $"{pack.projectilePrefabs.Count} projectiles, {pack.effectDefs.Count} effects, {pack.itemDefs.Count} items, {pack.unlockableDefs.Count} unlockables");
Console.WriteLine($"name: {RoR2.Language.GetString("QUANENIA_NARUTOSIXPATHS_NAME")}");

// pick:NAME, before the spawn: a skill variant or skin picked in the loadout as the lobby does
string[] picks = args.TakeWhile(a => a.StartsWith("pick:")).Select(a => a.Substring("pick:".Length)).ToArray();
Host.StartRun();
CharacterBody naruto = Host.SpawnPlayer(bodyName, Vector3.zero, picks);
foreach (Vector3 at in new[] { new Vector3(0f, 0f, 5f), new Vector3(-3f, 0f, 9f), new Vector3(3f, 0f, 9f) })
    Host.SpawnMonster("LemurianBody", at);
Host.controller.standInAim = Vector3.forward;
int exitCode = 0;
try
{
    Host.Play("wait:6");
    foreach (string token in args.Skip(picks.Length))
    {
        if (token != "rival") Host.Play(token);
        else KizunaRivals.Fight("SixPaths", naruto.footPosition + Host.controller.standInAim * 30f, Host.controller.standInAim);
    }
}
catch (ArgumentException e)
{
    Console.WriteLine(e.Message);
    Console.WriteLine(usage);
    exitCode = 1;
}

foreach (Report.Entry entry in Report.entries.Where(e => e.kind != "sound"))
    Console.WriteLine(entry);
Console.WriteLine(string.Join(", ", Report.entries.GroupBy(e => e.kind).Select(g => $"{g.Key}: {g.Count()}")));
Transform pips = Host.hud.skillIcons[0].iconImage.transform.Find("PipHud");
TextMeshProUGUI pipLabel = pips.GetComponentInChildren<TextMeshProUGUI>();
Transform ogiSlot = Host.hud.GetComponentsInChildren<Transform>(true).First(t => t.name == "OgiSlot");
Console.WriteLine($"HUD: pips {pips.GetComponentsInChildren<Image>().Count(p => p.color == pipLabel.color)} of 3 lit, label \"{pipLabel.text}\"; "
    + $"Ogi slot {ogiSlot.Find("CooldownText").GetComponent<TextMeshProUGUI>().text}%, key \"{ogiSlot.Find("SkillKeyText").GetComponent<TextMeshProUGUI>().text}\"");
return exitCode;
