using System.Collections.Generic;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>
	/// The Gudodama: the orbs Naruto's hits charge, the volleys fired from them, and the Chakra stock
	/// their landings leave behind. Server only, hung on the body; other players see the counts the
	/// buffs carry.
	/// </summary>
	public class Gudodama : MonoBehaviour
	{
		public const int syncedCap = 255;   // the buff count's ceiling; the stock keeps counting past it

		/// <summary>One orb in flight: when it leaves, when it lands, and where it's going.</summary>
		private class Shot
		{
			public float leaveAt, landAt;   // when it shows leaving, when it lands
			public bool left;               // whether the leave's been shown
			public int index;               // its place in the volley, setting the side its trail bends to
			public HealthComponent target;  // alive, the flight homes; dead, it falls where it last was
			public Vector3 point;           // the point to land at when the target goes
		}

		private CharacterBody body;
		private readonly Queue<float> expiries = new Queue<float>();   // each Chakra point's time of expiry
		private readonly List<Shot> shots = new List<Shot>();
		private float hits;
		private int lastVolley;
		private int shownHits = -1, shownChakra = -1;   // skipping the buff update when the number hasn't changed

		/// <summary>Charging the body: three hits a volley, a leftover counts toward the next.</summary>
		public static void Fill(CharacterBody body, float amount, HealthComponent victim)
		{
			// A dead or missing victim leaves nothing to aim at, so no charge is added for that
			// hit.
			if (!NetworkServer.active || !body || amount <= 0f || !victim) return;
			var gudodama = Of(body);
			gudodama.hits += amount;
			if (gudodama.hits >= 3f)
			{
				// With 1.5 held and a 3.5 hit, the total is 5 and 2 carries over; the cap keeps
				// one big hit from filling the next volley too.
				gudodama.hits = Mathf.Min(gudodama.hits - 3f, 2f);   // the leftover kept, capped at two
				gudodama.Volley(victim);
			}
			// This runs on every hit, not just on volleys, so the charge buff follows each partial
			// fill.
			gudodama.Sync();
		}

		private static Gudodama Of(CharacterBody body)
		{
			var gudodama = body.GetComponent<Gudodama>();
			// The body is set only when the component is created, so a Gudodama added any other
			// way would have a null body.
			if (!gudodama) { gudodama = body.gameObject.AddComponent<Gudodama>(); gudodama.body = body; }
			return gudodama;
		}

		/// <summary>Adds that many points of Chakra, each on its own 40-second clock.</summary>
		public static void Grant(CharacterBody body, int points)
		{
			if (!NetworkServer.active || !body || points <= 0) return;
			var gudodama = Of(body);
			// All points from one grant share a single expiry, so they drop off together.
			var expiry = Time.fixedTime + 40f;
			// The queue stays ordered only while every expiry is now + 40, so the oldest point is
			// always at the head.
			for (int i = 0; i < points; i++) gudodama.expiries.Enqueue(expiry);
			gudodama.Sync();
		}

		/// <summary>Charge lent by a partner: it counts toward the next volley, which his next hit fires.</summary>
		public static void Lend(CharacterBody body, int orbs)
		{
			if (!NetworkServer.active || !body || orbs <= 0) return;
			var gudodama = Of(body);
			gudodama.hits += orbs;
			gudodama.Sync();
		}

		/// <summary>A volley launched at once, the victim put first in line so it's the first one hit.</summary>
		public static void Burst(CharacterBody body, HealthComponent victim)
		{
			if (!NetworkServer.active || !body || !victim || !victim.alive || !body.healthComponent || !body.healthComponent.alive) return;
			Of(body).Volley(victim, victimFirst: true);
		}

		/// <summary>The Chakra this body's carrying: its own stock on the server, or the count the buff shows others.</summary>
		public static int Chakra(CharacterBody body)
		{
			if (!body) return 0;
			var gudodama = NetworkServer.active ? body.GetComponent<Gudodama>() : null;
			// On the server the stock is read in full; anyone else sees the buff, which stops at
			// 255.
			return gudodama ? gudodama.expiries.Count : (NarutoBuffs.bijuuBuff ? body.GetBuffCount(NarutoBuffs.bijuuBuff) : 0);
		}

		/// <summary>The damage multiplier the Chakra gives: 3% for each point carried.</summary>
		public static float Bonus(CharacterBody body)
		{
			// 10 points give 1.3 and 255 give 8.65; the stock isn't capped on the server, so
			// there's no ceiling.
			return 1f + Chakra(body) * 0.03f;
		}

		/// <summary>A volley of one to three orbs at the nearest bodies around this one, each leaving a
		/// little after the one before it.</summary>
		private void Volley(HealthComponent victim, bool victimFirst = false)
		{
			// The upper bound of the int Range is exclusive, so the count is 1, 2 or 3.
			int count = Random.Range(1, 4);
			// This turns 1 into 2, 2 into 3 and 3 into 1.
			if (count == lastVolley) count = count % 3 + 1;   // never the same number twice running
			lastVolley = count;
			var nearest = Nearest(victim);
			// Remove does nothing when the victim isn't in the list, such as one beyond 35 metres,
			// so the victim still goes first.
			if (victimFirst) { nearest.Remove(victim); nearest.Insert(0, victim); }
			NarutoKizuna.VolleyLeft(body, count);
			for (int i = 0; i < count; i++)
			{
				// With fewer targets than orbs, the orbs wrap back round, so the nearest is hit
				// twice.
				var target = nearest[i % nearest.Count];
				// Orbs leave 0.09 s apart, so a three-orb volley lands at 0.32, 0.41 and 0.50 s.
				var left = Time.fixedTime + i * 0.09f;
				shots.Add(new Shot {
					leaveAt = left, landAt = left + 0.32f, index = i,
					target = target,
					point = target.body ? target.body.corePosition : target.transform.position
				});
			}
		}

		/// <summary>The living bodies within 35 metres that this body may hit, nearest first - or the
		/// victim alone where there are none.</summary>
		private List<HealthComponent> Nearest(HealthComponent victim)
		{
			var results = new List<HealthComponent>();
			var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
			var origin = body.corePosition;
			foreach (var other in CharacterBody.readOnlyInstancesList)
			{
				var health = other ? other.healthComponent : null;
				if (!health || !health.alive || other == body) continue;
				// 1225 is 35 squared, which keeps the distance check free of square roots.
				if ((other.corePosition - origin).sqrMagnitude > 1225f) continue;
				if (!FriendlyFireManager.ShouldDirectHitProceed(health, team)) continue;
				results.Add(health);
			}
			// Sorting goes by body.corePosition, which is safe because every entry so far came
			// from a body.
			results.Sort((a, b) => (a.body.corePosition - origin).sqrMagnitude.CompareTo((b.body.corePosition - origin).sqrMagnitude));
			// The victim is added only when there's nothing else, and it isn't checked for being
			// alive.
			if (results.Count == 0) results.Add(victim);
			return results;
		}

		/// <summary>An orb leaving the body: its aim taken and its trail effect spawned.</summary>
		private void Leave(Shot shot)
		{
			shot.left = true;
			if (shot.target && shot.target.alive && shot.target.body) shot.point = shot.target.body.corePosition;   // aimed where the target is as it leaves
			if (!NarutoAssets.orbShotEffect) return;
			var data = new EffectData { origin = body.corePosition + Vector3.up * 1.2f, start = shot.point,   // from the body, aiming at the landing
				genericFloat = 0.32f,                                                          // the time to land, the same as the flight's
				genericUInt = (uint)shot.index };
			data.SetNetworkedObjectReference(body.gameObject);
			EffectManager.SpawnEffect(NarutoAssets.orbShotEffect, data, transmit: true);
		}

		private void FixedUpdate()
		{
			if (!NetworkServer.active || !body) return;
			// The loop runs backward because landed shots are removed during it.
			for (int i = shots.Count - 1; i >= 0; i--)
			{
				var shot = shots[i];
				// The leave runs before the land check, so a late shot is still shown leaving
				// before it lands.
				if (!shot.left && shot.leaveAt <= Time.fixedTime) Leave(shot);
				if (shot.landAt > Time.fixedTime) continue;
				shots.RemoveAt(i);
				var point = shot.target && shot.target.alive && shot.target.body ? shot.target.body.corePosition : shot.point;   // where it is now, fallback where it was
				Land(point);
			}
			bool changed = false;
			while (expiries.Count > 0 && expiries.Peek() <= Time.fixedTime) { expiries.Dequeue(); changed = true; }   // expired Chakra drops off
			if (changed) Sync();
		}

		private void Land(Vector3 point)
		{
			if (!body.healthComponent || !body.healthComponent.alive) return;
			// The count is read before this landing adds its own point, so the first orb, with no
			// stock, deals 1.2× damage.
			int count = expiries.Count;   // the Chakra carried before this landing, which raises its damage
			var attack = new BlastAttack
			{
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None,
				attackerFiltering = AttackerFiltering.NeverHitSelf,
				position = point,
				radius = 3.5f,
				falloffModel = BlastAttack.FalloffModel.None,
				baseDamage = 1.2f * (1f + count * 0.03f) * body.damage,
				baseForce = 400f,
				crit = body.RollCrit(),
				damageType = DamageTypeCombo.Generic,
				procCoefficient = 0.8f
			};
			NarutoDamage.MarkOrb(attack);
			var result = attack.Fire();
			if (result.hitCount > 0) NarutoKizuna.OrbLanded(body, point);
			if (NarutoAssets.orbBurstEffect) EffectManager.SpawnEffect(NarutoAssets.orbBurstEffect, new EffectData { origin = point, scale = 3.5f }, transmit: true);
			// The point is added even when the blast hit nothing.
			expiries.Enqueue(Time.fixedTime + 40f);   // a new point of Chakra, on its 40-second clock
			OgiGauge.Add(body, 1f);
			OrbStats.Count(count + 1);
			Sync();
		}

		/// <summary>The buffs the charge (0-2) and the Chakra (up to 255) ride on - networked to
		/// everyone's clients, so the counts show on every machine.</summary>
		private void Sync()
		{
			int shown = Mathf.Clamp(Mathf.FloorToInt(hits), 0, 2);
			if (shown != shownHits && NarutoBuffs.orbBuff) { shownHits = shown; body.SetBuffCount(NarutoBuffs.orbBuff.buffIndex, shown); }
			// The buff count stops at 255 while the stock keeps counting.
			int shownStock = Mathf.Min(expiries.Count, syncedCap);
			if (shownStock != shownChakra && NarutoBuffs.bijuuBuff) { shownChakra = shownStock; body.SetBuffCount(NarutoBuffs.bijuuBuff.buffIndex, shownStock); }
		}
	}
}
