using System.Globalization;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NarutoSixPathsMod.Tests
{
    // The stand-in game as the host runs it: booted once a process, a new run for each test.
    internal static class Game
    {
        public const string Body = "QuaneniaNarutoSixPathsBody";

        public static void Boot() =>
            Host.Boot(typeof(R2API.PrefabAPI).Assembly, typeof(KizunaMod.Kizuna).Assembly, typeof(NarutoSixPathsPlugin).Assembly);

        // A new run with Naruto standing at the origin aiming along +z, past his intro, the record cleared.
        public static CharacterBody Naruto(params string[] variants)
        {
            Boot();
            Host.StartRun();
            CharacterBody naruto = Host.SpawnPlayer(Body, Vector3.zero, variants);
            Host.controller.standInAim = Vector3.forward;
            Engine.Run(6f);
            Report.Clear();
            return naruto;
        }

        // The states a body's machine entered, in order, as recorded.
        public static string[] States(string body, string machine) =>
            Report.Of("state").Where(t => t.StartsWith(body + "/" + machine + ": "))
                .Select(t => t.Substring(body.Length + machine.Length + 3)).ToArray();

        // The damage each hit dealt to bodies of that name, in order.
        public static float[] Hits(string victim) =>
            Report.Of("damage").Select(t => t.Split(" -> ")[1]).Where(t => t.StartsWith(victim + ": "))
                .Select(t => float.Parse(t.Substring(victim.Length + 2), CultureInfo.InvariantCulture)).ToArray();
    }
}
