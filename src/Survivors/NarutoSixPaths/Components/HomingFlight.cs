using RoR2;
using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>An object on its way to its target: the line between two points, lifted into an arc,
	/// following the target while it's alive, and destroyed when it arrives.</summary>
	public class HomingFlight : MonoBehaviour
	{
		private Vector3 from, to;
		private CharacterBody target;
		private float duration, arc, age;

		public static void Begin(GameObject thing, CharacterBody target, Vector3 to, float duration, float arc = 0f)
		{
			if (!thing) return;
			var flight = thing.AddComponent<HomingFlight>();
			flight.from = thing.transform.position;
			flight.to = to;
			flight.target = target;
			// The 0.02 s floor keeps the t division finite.
			flight.duration = Mathf.Max(0.02f, duration);
			// A negative arc dips below the line instead of rising.
			flight.arc = arc;
		}

		/// <summary>Turns one that's already on its way toward another body.</summary>
		public static void Turn(GameObject thing, CharacterBody target)
		{
			var flight = thing ? thing.GetComponent<HomingFlight>() : null;
			if (flight) flight.target = target;
		}

		private void Update()
		{
			age += Time.deltaTime;
			if (target && target.healthComponent && target.healthComponent.alive) to = target.corePosition;
			float t = Mathf.Clamp01(age / duration);
			transform.position = Vector3.Lerp(from, to, t) + Vector3.up * (arc * Mathf.Sin(t * Mathf.PI));
			// The object is destroyed on the frame t reaches 1, after it has been placed exactly
			// on the target.
			if (age >= duration) Destroy(gameObject);
		}
	}
}
