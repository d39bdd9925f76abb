using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>Shared handling of effect objects.</summary>
	internal static class Effects
	{
		/// <summary>Lets an effect go where it is: unparented, its particles and trails stopped emitting,
		/// its meshes and lights turned off, and the whole removed after the given seconds.</summary>
		public static void LetGo(GameObject thing, float seconds)
		{
			if (!thing) return;
			// Passing true keeps its world position when it is unparented.
			thing.transform.SetParent(null, true);
			foreach (var particles in thing.GetComponentsInChildren<ParticleSystem>())
				particles.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			foreach (var trail in thing.GetComponentsInChildren<TrailRenderer>())
				trail.emitting = false;
			foreach (var mesh in thing.GetComponentsInChildren<MeshRenderer>())
				mesh.enabled = false;
			foreach (var light in thing.GetComponentsInChildren<Light>())
				light.enabled = false;
			// The delay should exceed the longest particle lifetime, or the particles are cut off.
			Object.Destroy(thing, seconds);
		}
	}
}
