// Starts the plug-in in the stand-in game: loads KizunaMod's replacement and the plug-in as BepInEx does,
// lets the game load the content, prints what the plug-in registered, then spawns the survivor with a
// few monsters in front, plays the inputs given on the command line (see StandIn.Host.Play) and prints
// what happened.  Usage: dotnet run --project example -- primary primary secondary key:X
using System;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using UnityEngine;
using Console = System.Console;

const string bodyName = "QuaneniaNarutoSixPathsBody";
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

Host.StartRun();
Host.SpawnPlayer(bodyName, Vector3.zero);
foreach (Vector3 at in new[] { new Vector3(0f, 0f, 5f), new Vector3(-3f, 0f, 9f), new Vector3(3f, 0f, 9f) })
    Host.SpawnMonster("LemurianBody", at);
Host.controller.standInAim = Vector3.forward;
Host.Play("wait:6");
Host.Play(args);

foreach (Report.Entry entry in Report.entries.Where(e => e.kind != "sound"))
    Console.WriteLine(entry);
Console.WriteLine(string.Join(", ", Report.entries.GroupBy(e => e.kind).Select(g => $"{g.Key}: {g.Count()}")));
