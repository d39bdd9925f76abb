using UnityEngine;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Components
{
	/// <summary>
	/// Fades a piece of scenery out over a given time: its particle systems stop emitting, its renderers'
	/// intensity and its lights' brightness fall to nothing, and then it's destroyed.
	/// </summary>
	public class SceneryFade : MonoBehaviour
	{
		private float age;
		private Renderer[] renderers;
		private Light[] lights;
		private float[] lightLevels;
		private MaterialPropertyBlock block;

		/// <summary>Begins the fade on one piece of scenery, unless it's already fading.</summary>
		public static void Begin(GameObject scenery, float seconds)
		{
			// A second Begin on the same object is ignored, and its duration is never changed.
			if (!scenery || scenery.GetComponent<SceneryFade>()) return;
			// Duration is set after Awake has already run, which is fine because Awake never reads
			// it.
			scenery.AddComponent<SceneryFade>().duration = Mathf.Max(0.05f, seconds);
		}

		/// <summary>The shader's intensity - one fully shown, zero gone.</summary>
		private static readonly int intensityId = Shader.PropertyToID("_Intensity");

		private float duration = 1f;

		private void Awake()
		{
			renderers = GetComponentsInChildren<Renderer>(true);
			lights = GetComponentsInChildren<Light>(true);   // each light's own brightness, to fade from
			lightLevels = new float[lights.Length];
			// Starting brightness is recorded once, so each light fades from its own level.
			for (int i = 0; i < lights.Length; i++) lightLevels[i] = lights[i].intensity;
			block = new MaterialPropertyBlock();
			// The particle systems stop emitting, leaving what they've already made to play out.
			foreach (var particles in GetComponentsInChildren<ParticleSystem>(true))
				particles.Stop(withChildren: false, ParticleSystemStopBehavior.StopEmitting);
		}

		private void Update()
		{
			age += Time.deltaTime;
			float level = Mathf.Clamp01(1f - age / duration);
			block.SetFloat(intensityId, level);
			foreach (var renderer in renderers)
				if (renderer && !(renderer is ParticleSystemRenderer)) renderer.SetPropertyBlock(block);
			for (int i = 0; i < lights.Length; i++)
				if (lights[i]) lights[i].intensity = lightLevels[i] * level;
			if (age >= duration) Destroy(gameObject);
		}
	}
}
