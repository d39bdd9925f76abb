using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NarutoSixPathsMod.Tests
{
    // The stand-in game, as the host runs it: booted once a process, a new run for each test.
    internal static class Game
    {
        public const string Body = "QuaneniaNarutoSixPathsBody";

        public static void Boot() =>
            Host.Boot(typeof(R2API.PrefabAPI).Assembly, typeof(KizunaMod.Kizuna).Assembly, typeof(NarutoSixPathsPlugin).Assembly);

        // A run with Naruto standing at the origin past his intro, and the record cleared.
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

        public static float DamageTo(string victim) =>
            Report.Of("damage").Select(t => t.Split(" -> ")[1]).Where(t => t.StartsWith(victim + ":"))
                .Sum(t => float.Parse(t.Substring(victim.Length + 1), System.Globalization.CultureInfo.InvariantCulture));
    }
}
