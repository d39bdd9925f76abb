using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>The orb leaving Naruto's body: an arc from his side out to what it's aimed at, swaying to
	/// one side on the way, its model hidden once it arrives.</summary>
	public class OrbShot : MonoBehaviour
	{
		private Vector3 from, to, aside;
		private CharacterBody target;   // the body it's going to: its point is wherever it is now
		/// <summary>
		/// The 0.2 s default applies only when the effect carries no data.
		/// </summary>
		private float duration = 0.2f, age;
		private const float swing = 2.6f;       // how far it bends out of the straight line
		private const float seekRadius = 5f;

		private void Start()
		{
			var effect = GetComponent<EffectComponent>();
			var data = effect ? effect.effectData : null;
			from = transform.position;
			to = from;
			uint index = 0;
			GameObject owner = null;   // the body it leaves from
			if (data != null)
			{
				to = data.start;
				// The 0.05 floor keeps age / duration from dividing by zero.
				duration = Mathf.Max(0.05f, data.genericFloat);
				index = data.genericUInt;
				owner = data.ResolveNetworkedObjectReference();
				from = OrbsVisual.Launch(owner, data.origin);   // where the orb leaves from
				if (owner) Util.PlaySound(NarutoSounds.orbShot, owner);   // the release sound, carried on the body it's leaving
			}
			// Nothing within five metres leaves target null, and the orb flies to the fixed aim
			// point.
			target = Seek(owner);   // it homes on the enemy nearest the point it was aimed at
			// which side it bends out to - each orb of the volley its own
			var lateral = Vector3.Cross(Vector3.up, to - from);
			// A nearly vertical line gives no sideways direction, so world right is used instead.
			lateral = lateral.sqrMagnitude > 0.01f ? lateral.normalized : Vector3.right;
			switch (index % 3)
			{
				case 0: aside = lateral + Vector3.up * 0.5f; break;
				case 1: aside = -lateral + Vector3.up * 0.5f; break;
				default: aside = Vector3.up * 1.2f; break;
			}
			transform.position = from;
		}

		/// <summary>The living body not on the owner's team nearest the point it was aimed at, within
		/// five metres of it.</summary>
		private CharacterBody Seek(GameObject owner)
		{
			var ownerBody = owner ? owner.GetComponent<CharacterBody>() : null;
			// With no owner, the orb treats the player team as its own.
			var team = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : TeamIndex.Player;
			CharacterBody closest = null;
			float best = seekRadius * seekRadius;
			foreach (var body in CharacterBody.readOnlyInstancesList)
			{
				if (!body || body == ownerBody || !body.healthComponent || !body.healthComponent.alive) continue;
				if (body.teamComponent && body.teamComponent.teamIndex == team) continue;
				var gap = (body.corePosition - to).sqrMagnitude;
				if (gap < best) { best = gap; closest = body; }
			}
			return closest;
		}

		private void Update()
		{
			age += Time.deltaTime;
			if (target && target.healthComponent && target.healthComponent.alive) to = target.corePosition;
			float t = Mathf.Clamp01(age / duration);
			var next = Vector3.Lerp(from, to, t * t)                              // ease-in: it accelerates away from him
				+ aside * (swing * Mathf.Sin(t * Mathf.PI) * (1f - t));          // the sway, bending it out to that side mid-flight and settling at each end
			// Very small moves are skipped, because LookRotation of a near-zero vector is
			// undefined.
			if ((next - transform.position).sqrMagnitude > 0.0001f)
				transform.rotation = Quaternion.LookRotation(next - transform.position);   // it turns to its path as it bends
			transform.position = next;
			if (t >= 1f)
			{
				foreach (var renderer in GetComponentsInChildren<Renderer>())
					if (!(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer)) renderer.enabled = false;
				enabled = false;   // the particles and trail behind it linger on their own
			}
		}
	}
}
