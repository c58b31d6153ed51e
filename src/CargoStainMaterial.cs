/*
 * Loads the cargo stain shader from an embedded asset bundle and builds a shared 24×24×24
 * greyscale noise volume, both held in static fields for the rest of the code. Load returns at
 * once when Shader is already set, so Shader and Noise are filled only after a successful first
 * call. The cached property IDs name the shader inputs. The crack helpers supply a grain index
 * from mesh names, the game's hull-crack texture and its damage colour.
 */
using System;
using System.IO;
using UnityEngine;
namespace CalneNia;

internal static class CargoStainMaterial {
	internal static Shader Shader;
	internal static Texture3D Noise;
	internal static readonly int HistoryId = Shader.PropertyToID("_CargoHistory");
	internal static readonly int NoiseId = Shader.PropertyToID("_StainNoise");
	internal static readonly int MatrixId = Shader.PropertyToID("_RendererToCargo");
	internal static readonly int MinId = Shader.PropertyToID("_CargoMin");
	internal static readonly int SizeId = Shader.PropertyToID("_CargoInvSize");
	internal static readonly int VisibleId = Shader.PropertyToID("_StainVisible");
	internal static readonly int CrackId = Shader.PropertyToID("_CrackMask");
	internal static readonly int CrackCutId = Shader.PropertyToID("_CrackCut");
	internal static readonly int CrackGrainId = Shader.PropertyToID("_CrackGrain");
	internal static readonly int CrackSeedId = Shader.PropertyToID("_CrackSeed");
	internal static readonly int CrackColorId = Shader.PropertyToID("_CrackColor");
	static Texture crackTexture;
	/// <summary>
	/// Starting at -10 makes the first CrackTexture call search, since unscaledTime is never below
	/// zero and so is always five or more seconds past it.
	/// </summary>
	static float crackSearched = -10f;

	/// <summary>
	/// The first renderer whose shared mesh name gives a grain of zero or more wins. Null renderers
	/// and missing filters or meshes are skipped, and the result is -1 when none match or the array
	/// is empty.
	/// </summary>
	internal static int CrackGrain(MeshRenderer[] sources) {
		foreach (var r in sources) {
			var mesh = r ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
			int grain = mesh ? Rules.CrackGrain(mesh.name) : -1;
			if (grain >= 0)
				return grain;
		}
		return -1;
	}

	// The native hull-crack texture, kept once found. Searched at most every five seconds
	// while it has not been found.
	internal static Texture CrackTexture() {
		if (crackTexture || Time.unscaledTime - crackSearched < 5f)
			return crackTexture;
		// The time is stamped before searching, so a failed search is not repeated for five
		// seconds.
		crackSearched = Time.unscaledTime;
		foreach (var t in Resources.FindObjectsOfTypeAll<HullDamageTexture>()) {
			var rend = t ? t.GetComponent<Renderer>() : null;
			var tex = rend && rend.sharedMaterial ? rend.sharedMaterial.mainTexture : null;
			if (tex)
				return crackTexture = tex;
		}
		return null;
	}

	// The game's hull damage colour from RefsDirectory, with a fixed fallback when it is absent.
	internal static Color CrackColor() {
		return RefsDirectory.instance
			? RefsDirectory.instance.damageColor
			: new Color(0.177f, 0.204f, 0.208f);
	}

	internal static void Load() {
		if (Shader)
			return;
		var stream = typeof(Plugin).Assembly.GetManifestResourceStream("CalneNia.Data.cargo-stain.bundle");
		using (stream) {
			using (var memory = new MemoryStream()) {
				// Disposing a null stream is allowed in a using block, so this check can sit
				// inside it.
				if (stream == null)
					throw new InvalidDataException("Missing embedded cargo stain shader");
				stream.CopyTo(memory);
				var bundle = AssetBundle.LoadFromMemory(memory.ToArray());
				if (!bundle)
					throw new InvalidDataException("Cannot load cargo stain shader bundle");
				Shader = bundle.LoadAsset<Shader>("Assets/CargoStain.shader");
				// Unloading with false frees the bundle but keeps the already loaded shader alive.
				bundle.Unload(false);
			}
		}
		if (!Shader || !Shader.isSupported)
			throw new NotSupportedException("Cargo stain shader unsupported on this graphics device");

		Noise = new Texture3D(24, 24, 24, TextureFormat.RGBA32, false) {
			wrapMode = TextureWrapMode.Repeat,
			filterMode = FilterMode.Bilinear,
			name = "Shared soft cargo stain detail"
		};
		var pixels = new Color32[24 * 24 * 24];
		for (int z = 0; z < 24; z++)
			for (int y = 0; y < 24; y++)
				for (int x = 0; x < 24; x++) {
					// Averaging three 2D Perlin planes (xy, yz, zx), stepped 0.18 per voxel, gives
					// a value that varies along all three axes.
					float noise = (Mathf.PerlinNoise(x * 0.18f, y * 0.18f) +
						Mathf.PerlinNoise(y * 0.18f, z * 0.18f) +
						Mathf.PerlinNoise(z * 0.18f, x * 0.18f)) / 3f;
					byte value = (byte)Mathf.RoundToInt(noise * 255f);
					// x runs fastest, so for example voxel (1, 2, 3) lands at 1 + 24 × (2 + 24 ×
					// 3) = 1777.
					pixels[x + 24 * (y + 24 * z)] = new Color32(value, value, value, 255);
				}
		Noise.SetPixels32(pixels);
		// No mipmaps are rebuilt, and the CPU-side pixel copy is released.
		Noise.Apply(false, true);
	}
}
