/*
 * Generates, on the first call to Ensure, every texture, the sphere mesh and two stereo audio
 * clips in code, and keeps them in static fields for other code to read. Textures sample NukeNoise
 * fractal noise for each pixel, shape it with NukeMath.Smooth, and are uploaded with mipmaps by
 * Finish. MakeAlpha and MakeAdditive build materials and look up their shaders lazily through a
 * list of fallback names. The sounds are synthesised sample by sample from one-pole filters with
 * fixed random seeds, so each run produces identical clips.
 */
using System;
using UnityEngine;

namespace MM3Nuke
{
	// ---- procedural generation of textures and sounds ----

	public static class NukeAssets
	{
		/// <summary>
		/// These stay null until Ensure has run.
		/// </summary>
		public static Texture2D SmokeAtlas;
		public static Texture2D GlowAtlas;
		public static Texture2D FireballTex;
		public static Mesh Sphere;
		public static AudioClip BoomNear;
		public static AudioClip BoomFar;

		private static Shader alphaShader;
		private static Shader addShader;

		private const int SampleRate = 44100;

		public static bool Ready
		{
			// Checks the first and last assets that Ensure creates, so after a completed run
			// Ensure returns at once.
			get { return SmokeAtlas != null && BoomFar != null; }
		}

		public static void Ensure()
		{
			if(Ready)
				return;
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			SmokeAtlas = MakeSmokeAtlas(256);
			GlowAtlas = MakeGlowAtlas(256);
			FireballTex = MakeFireballTexture(512, 256);
			Sphere = MakeSphere(40, 64);
			// Fixed seeds make the synthesised sounds identical on every run.
			BoomNear = MakeBoom(true, 7);
			BoomFar = MakeBoom(false, 11);
			Debug.Log("[MM3Nuke] assets generated in " + watch.ElapsedMilliseconds.ToString() + " ms");
		}

		/// <summary>
		/// Returns the first shader name that resolves. If none is found, it logs an error and
		/// falls back to "Sprites/Default".
		/// </summary>
		private static Shader FindShader(params string[] names)
		{
			foreach(string name in names)
			{
				Shader shader = Shader.Find(name);
				if(shader != null)
					return shader;
			}
			Debug.LogError("[MM3Nuke] none of the shaders found: " + String.Join(", ", names));
			return Shader.Find("Sprites/Default");
		}

		public static Material MakeAlpha(Texture tex, int queue, float tint)
		{
			// The shader is cached in a static field, so only the first material pays for the
			// lookup.
			if(alphaShader == null)
				alphaShader = FindShader("KSP/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended");
			return Configure(new Material(alphaShader), tex, queue, tint);
		}

		public static Material MakeAdditive(Texture tex, int queue, float tint)
		{
			if(addShader == null)
				addShader = FindShader("KSP/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Additive");
			return Configure(new Material(addShader), tex, queue, tint);
		}

		/// <summary>
		/// Properties are only set when the shader exposes them, because the fallback shaders
		/// differ. The tint goes into all four channels, so it scales brightness and alpha
		/// together.
		/// </summary>
		private static Material Configure(Material material, Texture tex, int queue, float tint)
		{
			material.mainTexture = tex;
			if(material.HasProperty("_TintColor"))
				material.SetColor("_TintColor", new Color(tint, tint, tint, tint));
			if(material.HasProperty("_Color"))
				material.SetColor("_Color", Color.white);
			material.renderQueue = queue;
			return material;
		}

		/// <summary>2x2 atlas of smoke puffs: noisy round blobs with shading in the colour channels</summary>
		private static Texture2D MakeSmokeAtlas(int size)
		{
			int atlasSize = size * 2;
			Color32[] pixels = new Color32[atlasSize * atlasSize];
			// The tiles land at x = (tile % 2)·size and y = (1 − tile / 2)·size. Since texture
			// rows start at the bottom, tiles 0 and 1 form the upper row: with size 256, tile 3
			// covers x 256–511 and y 0–255.
			for(int tile = 0; tile < 4; tile++)
			{
				int offsetX = tile % 2 * size;
				int offsetY = (1 - tile / 2) * size;
				// Each tile gets its own noise offsets so that the four puffs differ.
				float seedX = 13.1f * tile + 3.7f;
				float seedY = 7.3f * tile + 1.9f;
				float seedZ = 5.9f * tile + 0.3f;
				for(int y = 0; y < size; y++)
				{
					for(int x = 0; x < size; x++)
					{
						// Maps pixel centres to −1..1. For example, x = 0 with size 256 gives u =
						// 0.5/256·2 − 1 ≈ −0.996.
						float u = (x + 0.5f) / size * 2f - 1f;
						float v = (y + 0.5f) / size * 2f - 1f;
						float radius = Mathf.Sqrt(u * u + v * v);
						byte alpha = 0;
						byte shade = 255;
						// Pixels outside radius 0.985 stay transparent white.
						if(radius < 0.985f)
						{
							float angle = Mathf.Atan2(v, u);
							float rim = NukeNoise.Fbm(Mathf.Cos(angle) * 1.7f + seedX, Mathf.Sin(angle) * 1.7f + seedY, seedZ, 4);
							float turbulence = NukeNoise.Turbulence(u * 2.3f + seedX, v * 2.3f + seedY, seedZ + 3f, 5);
							float detail = NukeNoise.Fbm(u * 6.5f + seedX, v * 6.5f + seedY, seedZ + 7f, 3);
							// The outline radius wobbles with noise sampled around a circle and is
							// kept at 0.35 or more.
							float edge = Mathf.Max(0.35f, 0.76f + 0.38f * rim);
							float relative = radius / edge;
							// Density falls off between 0.42 and 1 of the wobbling radius,
							// perturbed by fine detail noise.
							float density = 1f - NukeMath.Smooth(0.42f, 1f, relative + 0.22f * detail);
							density *= 0.72f + 0.28f * (1f - turbulence * 1.4f);
							// The final smooth step forces density to zero by radius 0.985, so
							// every puff fades out before its tile border.
							density = Mathf.Clamp01(density) * (1f - NukeMath.Smooth(0.9f, 0.985f, radius));
							float light = Mathf.Clamp01(0.84f + 0.32f * (0.35f - turbulence) + 0.1f * detail)
								* (0.88f + 0.12f * Mathf.Clamp01(1f - relative));
							alpha = (byte)(Mathf.Clamp01(Mathf.Pow(density, 1.15f)) * 255f);
							shade = (byte)(light * 255f);
						}
						pixels[(offsetY + y) * atlasSize + offsetX + x] = new Color32(shade, shade, shade, alpha);
					}
				}
			}
			return Finish(pixels, atlasSize, atlasSize, TextureWrapMode.Clamp, "MM3Nuke_Smoke");
		}

		/// <summary>2x2 atlas of glows: fire, soft glow, flame tongue, ring</summary>
		private static Texture2D MakeGlowAtlas(int size)
		{
			int atlasSize = size * 2;
			Color32[] pixels = new Color32[atlasSize * atlasSize];
			for(int tile = 0; tile < 4; tile++)
			{
				int offsetX = tile % 2 * size;
				int offsetY = (1 - tile / 2) * size;
				for(int y = 0; y < size; y++)
				{
					for(int x = 0; x < size; x++)
					{
						float u = (x + 0.5f) / size * 2f - 1f;
						float v = (y + 0.5f) / size * 2f - 1f;
						float radius = Mathf.Sqrt(u * u + v * v);
						float intensity = 0f;
						// Tiles 0 to 3 are the noisy fire, the soft glow, the flame tongue and the
						// ring.
						switch(tile)
						{
							case 0:
							{
								float shape = NukeNoise.Fbm(u * 3f + 11f, v * 3f + 5f, 2f, 5);
								float turbulence = NukeNoise.Turbulence(u * 4f + 3f, v * 4f + 9f, 7f, 4);
								intensity = (1f - NukeMath.Smooth(0.1f, 1f, radius * (1f + 0.45f * shape))) * (0.55f + 0.6f * turbulence);
								break;
							}
							case 1:
								// At radius 0 this gives 0.8 + 0.2 = 1; the exponential term
								// leaves a longer tail than the Gaussian.
								intensity = 0.8f * Mathf.Exp(-radius * radius * 7f) + 0.2f * Mathf.Exp(-radius * 3.2f);
								break;
							case 2:
							{
								// Shifting v moves the peak below the tile centre.
								float shifted = v + 0.15f;
								float noise = NukeNoise.Fbm(u * 4f + 21f, v * 3f - 4f, 9f, 4);
								intensity = Mathf.Exp(-(u * u * 7f + shifted * shifted * 2.2f) * (1.6f - 0.6f * noise)) * (0.6f + 0.5f * noise);
								break;
							}
							case 3:
							{
								// Gives a Gaussian band centred on radius 0.72 with a width of
								// 0.09.
								float ring = (radius - 0.72f) / 0.09f;
								intensity = Mathf.Exp(-ring * ring) * (0.75f + 0.25f * NukeNoise.Fbm(u * 5f, v * 5f, 31f, 3));
								break;
							}
						}
						intensity *= 1f - NukeMath.Smooth(0.85f, 0.985f, radius);
						byte value = (byte)(Mathf.Clamp01(intensity) * 255f);
						// All four channels carry the same value.
						pixels[(offsetY + y) * atlasSize + offsetX + x] = new Color32(value, value, value, value);
					}
				}
			}
			return Finish(pixels, atlasSize, atlasSize, TextureWrapMode.Clamp, "MM3Nuke_Glow");
		}

		/// <summary>equirectangular noise texture for the fireball sphere</summary>
		private static Texture2D MakeFireballTexture(int width, int height)
		{
			Color32[] pixels = new Color32[width * height];
			for(int y = 0; y < height; y++)
			{
				// Latitude runs from −π/2 to π/2 and longitude from 0 to 2π. Noise is sampled at
				// the 3D point on the unit sphere, so the texture's left and right edges meet
				// smoothly.
				float latitude = ((y + 0.5f) / height - 0.5f) * Mathf.PI;
				for(int x = 0; x < width; x++)
				{
					float longitude = (x + 0.5f) / width * 2f * Mathf.PI;
					float px = Mathf.Cos(latitude) * Mathf.Cos(longitude);
					float py = Mathf.Sin(latitude);
					float pz = Mathf.Cos(latitude) * Mathf.Sin(longitude);
					float noise = NukeNoise.Fbm(px * 2.2f + 5f, py * 2.2f, pz * 2.2f, 4);
					float turbulence = NukeNoise.Turbulence(px * 7f, py * 7f + 3f, pz * 7f, 4);
					// Brightness is clamped to 0.3..1, so the fireball never goes fully dark.
					byte value = (byte)(Mathf.Clamp(0.78f + 0.35f * noise - 0.45f * turbulence, 0.3f, 1f) * 255f);
					pixels[y * width + x] = new Color32(value, value, value, 255);
				}
			}
			Texture2D texture = Finish(pixels, width, height, TextureWrapMode.Repeat, "MM3Nuke_Fireball");
			// U repeats around the sphere while V is clamped so the poles do not wrap.
			texture.wrapModeV = TextureWrapMode.Clamp;
			return texture;
		}

		private static Texture2D Finish(Color32[] pixels, int width, int height, TextureWrapMode wrap, string name)
		{
			Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
			texture.name = name;
			texture.wrapMode = wrap;
			texture.filterMode = FilterMode.Trilinear;
			texture.anisoLevel = 4;
			texture.SetPixels32(pixels);
			// Builds the mipmaps and then releases the CPU-side copy, which makes the pixels
			// unreadable afterwards.
			texture.Apply(true, true);
			return texture;
		}

		/// <summary>unit UV sphere</summary>
		private static Mesh MakeSphere(int rings, int segments)
		{
			// Seam and pole vertices are duplicated so that UVs can run 0..1: 40 rings × 64
			// segments gives 41·65 = 2665 vertices.
			int vertexCount = (rings + 1) * (segments + 1);
			Vector3[] vertices = new Vector3[vertexCount];
			Vector3[] normals = new Vector3[vertexCount];
			Vector2[] uvs = new Vector2[vertexCount];
			int index = 0;
			for(int ring = 0; ring <= rings; ring++)
			{
				float latitude = ((float)ring / rings - 0.5f) * Mathf.PI;
				for(int segment = 0; segment <= segments; segment++)
				{
					float longitude = (float)segment / segments * 2f * Mathf.PI;
					Vector3 point = new Vector3(Mathf.Cos(latitude) * Mathf.Cos(longitude), Mathf.Sin(latitude), Mathf.Cos(latitude) * Mathf.Sin(longitude));
					vertices[index] = point;
					// For a unit sphere the normal equals the position.
					normals[index] = point;
					uvs[index] = new Vector2((float)segment / segments, (float)ring / rings);
					index++;
				}
			}

			// Each quad is split into two triangles: 40·64·6 = 15360 indices.
			int[] triangles = new int[rings * segments * 6];
			int t = 0;
			for(int ring = 0; ring < rings; ring++)
			{
				for(int segment = 0; segment < segments; segment++)
				{
					// next is the same segment one ring up.
					int current = ring * (segments + 1) + segment;
					int next = current + segments + 1;
					triangles[t++] = current;
					triangles[t++] = current + 1;
					triangles[t++] = next;
					triangles[t++] = next;
					triangles[t++] = current + 1;
					triangles[t++] = next + 1;
				}
			}

			Mesh mesh = new Mesh();
			mesh.name = "MM3Nuke_Sphere";
			mesh.vertices = vertices;
			mesh.normals = normals;
			mesh.uv = uvs;
			mesh.triangles = triangles;
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>stereo explosion sound: pressure pulse, low rumble, crackle (near only) and echoes</summary>
		private static AudioClip MakeBoom(bool near, int seed)
		{
			float duration = near ? 32f : 28f;
			// The near clip has 44100·32 = 1,411,200 samples per channel.
			int samples = (int)(SampleRate * duration);
			System.Random random = new System.Random(seed);
			float[] dry = new float[samples];
			float[] left = new float[samples];
			float[] right = new float[samples];

			float pulseLength = near ? 0.6f : 0.34f;
			float pulseCoef = Coef(near ? 1600f : 320f, SampleRate);
			float rumbleCoef = Coef(near ? 260f : 130f, SampleRate);
			float crackleCoef = Coef(2400f, SampleRate);
			float crackleBaseCoef = Coef(180f, SampleRate);

			int echoCount = 9;
			float[] echoTime = new float[echoCount];
			float[] echoGain = new float[echoCount];
			float[] echoDecay = new float[echoCount];
			for(int i = 0; i < echoCount; i++)
			{
				// Echoes start between 0.4 and 15.4 s, with gains of 0.25–0.8 and decay times of
				// 0.8–3.0 s.
				echoTime[i] = 0.4f + (float)random.NextDouble() * 15f;
				echoGain[i] = 0.25f + (float)random.NextDouble() * 0.55f;
				echoDecay[i] = 0.8f + (float)random.NextDouble() * 2.2f;
			}

			float pulse1 = 0f, pulse2 = 0f;
			float noiseLeft = 0f, noiseRight = 0f;
			float left1 = 0f, left2 = 0f, right1 = 0f, right2 = 0f;
			float crackle1 = 0f, crackle2 = 0f, crackleBase = 0f;
			double phase = 0.0;

			for(int i = 0; i < samples; i++)
			{
				float time = i / (float)SampleRate;
				// A ramp from 1 down to −1 over pulseLength, smoothed by two cascaded one-pole
				// filters, forms the pressure pulse.
				float wave = time < pulseLength ? 1f - 2f * time / pulseLength : 0f;
				pulse1 += pulseCoef * (wave - pulse1);
				pulse2 += pulseCoef * (pulse1 - pulse2);
				float sample = pulse2 * (near ? 0.95f : 0.8f);

				// The tone sweeps from 46 Hz down towards 22 Hz. Phase is accumulated so the sweep
				// stays continuous, with a 12 ms attack.
				float frequency = 22f + 24f * Mathf.Exp(-time / 0.6f);
				phase += 2.0 * Math.PI * frequency / SampleRate;
				sample += (float)Math.Sin(phase) * (near ? 0.85f : 0.55f) * Mathf.Exp(-time / (near ? 1.4f : 1f)) * (1f - Mathf.Exp(-time / 0.012f));

				if(near)
				{
					sample += (float)(random.NextDouble() * 2.0 - 1.0) * 0.8f * Mathf.Exp(-time / 0.022f);
					float white = (float)(random.NextDouble() * 2.0 - 1.0);
					// A 2400 Hz low-pass minus a further 180 Hz low-pass of it leaves a
					// band-passed crackle.
					crackle1 += crackleCoef * (white - crackle1);
					crackle2 += crackleCoef * (crackle1 - crackle2);
					crackleBase += crackleBaseCoef * (crackle2 - crackleBase);
					// The crackle rises between 0.15 and 1.2 s, then decays with a 3.5 s time
					// constant.
					float crackleEnvelope = NukeMath.Smooth(0.15f, 1.2f, time) * Mathf.Exp(-Mathf.Max(0f, time - 1.2f) / 3.5f);
					sample += (crackle2 - crackleBase) * 1.6f * crackleEnvelope;
				}
				dry[i] = sample;

				float envelope = (1f - Mathf.Exp(-time / 0.25f)) * Mathf.Exp(-time / (near ? 9f : 7.5f));
				for(int e = 0; e < echoCount; e++)
				{
					float sinceEcho = time - echoTime[e];
					// Each echo ramps up as a Gaussian during the 0.5 s before its start and then
					// decays exponentially; all echoes fade together over 14 s.
					if(sinceEcho > -0.5f)
						envelope += echoGain[e] * Mathf.Exp(-(sinceEcho < 0f ? sinceEcho * sinceEcho / 0.05f : sinceEcho / echoDecay[e])) * Mathf.Exp(-time / 14f);
				}

				// A leaky sum of white noise, filtered at the rumble cutoff, gives the rumble.
				// Separate generators for the two channels give stereo width.
				noiseLeft = noiseLeft * 0.996f + (float)(random.NextDouble() * 2.0 - 1.0) * 0.09f;
				noiseRight = noiseRight * 0.996f + (float)(random.NextDouble() * 2.0 - 1.0) * 0.09f;
				left1 += rumbleCoef * (noiseLeft - left1);
				left2 += rumbleCoef * (left1 - left2);
				right1 += rumbleCoef * (noiseRight - right1);
				right2 += rumbleCoef * (right1 - right2);
				left[i] = left2 * envelope * 2.4f;
				right[i] = right2 * envelope * 2.4f;
			}

			// Starting above zero keeps the gain finite for a silent clip.
			float peak = 1e-6f;
			for(int i = 0; i < samples; i++)
			{
				float time = i / (float)SampleRate;
				// Fades the last 2 s to silence.
				float fade = 1f - NukeMath.Smooth(duration - 2f, duration, time);
				float outLeft = SoftClip(dry[i] + left[i]) * fade;
				float outRight = SoftClip(dry[i] + right[i]) * fade;
				left[i] = outLeft;
				right[i] = outRight;
				peak = Mathf.Max(peak, Mathf.Max(Mathf.Abs(outLeft), Mathf.Abs(outRight)));
			}

			float[] interleaved = new float[samples * 2];
			// Normalises the loudest sample of either channel to 0.95.
			float gain = 0.95f / peak;
			for(int i = 0; i < samples; i++)
			{
				interleaved[2 * i] = left[i] * gain;
				interleaved[2 * i + 1] = right[i] * gain;
			}

			AudioClip clip = AudioClip.Create(near ? "MM3Nuke_BoomNear" : "MM3Nuke_BoomFar", samples, 2, SampleRate, false);
			clip.SetData(interleaved, 0);
			return clip;
		}

		/// <summary>one-pole low-pass coefficient</summary>
		private static float Coef(float cutoff, int sampleRate)
		{
			// Example: 320 Hz at 44100 Hz gives 1 − e^(−0.0456) ≈ 0.0446 per sample.
			return 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / sampleRate);
		}

		private static float SoftClip(float x)
		{
			// Normalised so that 0 maps to 0 and 1 maps to 1; large inputs saturate near
			// 1/tanh(1.3) ≈ 1.16.
			return (float)(Math.Tanh(1.3f * x) / Math.Tanh(1.3f));
		}
	}
}
