/*
 * Generates a tileable 3D noise texture once and caches it. Four periodic two-octave Perlin fields
 * with different salts and one blended cellular field are filled slice by slice, in parallel with
 * a serial fallback, then standardized. RGB and an alpha mixed from the cellular field and the
 * fourth Perlin field are packed as half-float, or as 8-bit when half-float is unsupported.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace VolumetricSmoke
{
	// Periodic Perlin (lattice wrapped as x%p per octave) + cellular F1, static, no scroll.
	// RGB: three Perlin FBM variants (2-oct mini-FBMs);
	// A: 0.5 + 0.2·worley + (perlinA − 0.5).
	public static class NoiseGen
	{
		/// <summary>
		/// Set by the first Create; later calls return it whatever size they pass.
		/// </summary>
		private static Texture3D cache;

		/// <summary>
		/// Mixes wrapped lattice coordinates with a salt; different salts give independent noise
		/// fields.
		/// </summary>
		private static uint H(int x, int y, int z, uint salt)
		{
			int h = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791) ^ unchecked((int)(salt * 0x9E3779B1u));
			unchecked
			{
				h = (h ^ (int)((uint)h >> 13)) * 0x4bf19f61;
				h ^= (int)((uint)h >> 16);
			}
			return (uint)h;
		}

		/// <summary>
		/// Keeps results in [0, p) even though C# % keeps the dividend's sign: Wrap(-1, 4) is 3.
		/// </summary>
		private static int Wrap(int v, int p) { int m = v % p; return m < 0 ? m + p : m; }

		private static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }
		private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
		private static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }

		/// <summary>
		/// Dots the offset with one of twelve edge gradients, four of them repeated to fill sixteen
		/// cases.
		/// </summary>
		private static float Grad(uint h, float x, float y, float z)
		{
			switch (h & 15)
			{
				case 0: return x + y;
				case 1: return -x + y;
				case 2: return x - y;
				case 3: return -x - y;
				case 4: return x + z;
				case 5: return -x + z;
				case 6: return x - z;
				case 7: return -x - z;
				case 8: return y + z;
				case 9: return -y + z;
				case 10: return y - z;
				case 11: return -y - z;
				case 12: return x + y;
				case 13: return -y + z;
				case 14: return -x + y;
				default: return -y - z;
			}
		}

		/// <summary>
		/// Lattice indices are wrapped by period, so the noise repeats every period units, while
		/// offsets come from the unwrapped floor: x = 4.25 with period 4 gives corners 0 and 1 and
		/// fx = 0.25.
		/// </summary>
		private static float Perlin(float x, float y, float z, int period, uint salt)
		{
			int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y), iz = (int)Math.Floor(z);
			float fx = x - ix, fy = y - iy, fz = z - iz;
			float u = Fade(fx), v = Fade(fy), w = Fade(fz);
			int x0 = Wrap(ix, period), x1 = Wrap(ix + 1, period);
			int y0 = Wrap(iy, period), y1 = Wrap(iy + 1, period);
			int z0 = Wrap(iz, period), z1 = Wrap(iz + 1, period);
			float n000 = Grad(H(x0, y0, z0, salt), fx, fy, fz);
			float n100 = Grad(H(x1, y0, z0, salt), fx - 1f, fy, fz);
			float n010 = Grad(H(x0, y1, z0, salt), fx, fy - 1f, fz);
			float n110 = Grad(H(x1, y1, z0, salt), fx - 1f, fy - 1f, fz);
			float n001 = Grad(H(x0, y0, z1, salt), fx, fy, fz - 1f);
			float n101 = Grad(H(x1, y0, z1, salt), fx - 1f, fy, fz - 1f);
			float n011 = Grad(H(x0, y1, z1, salt), fx, fy - 1f, fz - 1f);
			float n111 = Grad(H(x1, y1, z1, salt), fx - 1f, fy - 1f, fz - 1f);
			return Lerp(Lerp(Lerp(n000, n100, u), Lerp(n010, n110, u), v), Lerp(Lerp(n001, n101, u), Lerp(n011, n111, u), v), w);
		}

		/// <summary>
		/// Octaves at period 4 then 8, with weights 0.5 then 0.25; inputs in [0,1) scaled by the
		/// wrap period tile exactly once across the texture.
		/// </summary>
		private static float PerlinFbm(float u, float v, float w, uint salt)
		{
			float sum = 0f, amp = 0.5f;
			int period = 4;
			for (int i = 0; i < 2; i++)
			{
				sum += amp * Perlin(u * period, v * period, w * period, period, salt + (uint)(i * 7));
				amp *= 0.5f;
				period *= 2;
			}
			return sum; // normalized before writing
		}

		/// <summary>
		/// Cellular F1: distance from the point to the nearest feature point among the 27
		/// surrounding cells, with one point per cell placed by three hashed 16-bit fractions.
		/// </summary>
		private static float Worley(float u, float v, float w, int period, uint salt)
		{
			float fu = u * period, fv = v * period, fw = w * period;
			int iu = (int)Math.Floor(fu), iv = (int)Math.Floor(fv), iw = (int)Math.Floor(fw);
			float dmin = 9f;
			for (int oz = -1; oz <= 1; oz++)
				for (int oy = -1; oy <= 1; oy++)
					for (int ox = -1; ox <= 1; ox++)
					{
						int x = iu + ox, y = iv + oy, z = iw + oz;
						int cx = Wrap(x, period), cy = Wrap(y, period), cz = Wrap(z, period);
						// The hash uses the wrapped cell but the position uses the unwrapped one,
						// keeping distances continuous across the tile seam.
						float px = x + (H(cx, cy, cz, salt) & 0xffffu) / 65536f;
						float py = y + (H(cx, cy, cz, salt + 101u) & 0xffffu) / 65536f;
						float pz = z + (H(cx, cy, cz, salt + 211u) & 0xffffu) / 65536f;
						float dx = px - fu, dy = py - fv, dz = pz - fw;
						float d = dx * dx + dy * dy + dz * dz;
						if (d < dmin) dmin = d;
					}
			return (float)Math.Sqrt(dmin);
		}

		private static float WorleyFbm(float u, float v, float w)
		{
			float f1 = Worley(u, v, w, 3, 31u);
			float f2 = Worley(u, v, w, 6, 41u);
			// Inverts and clamps each F1 so values peak at feature points: F1 = 0 gives 1, and F1
			// at or above about 0.91 gives 0.
			return 0.65f * (1f - Sat(f1 * 1.1f)) + 0.35f * (1f - Sat(f2 * 1.1f)); // 65% celda grande (3) + 35% chica (6)
		}

		/// <summary>
		/// Rescales the array in place to the given mean and population standard deviation; the
		/// 1e-9 keeps a constant array from dividing by zero.
		/// </summary>
		private static void Normalize(float[] a, float mean, float std)
		{
			double sum = 0;
			for (int i = 0; i < a.Length; i++) sum += a[i];
			sum /= a.Length;
			double sq = 0;
			for (int i = 0; i < a.Length; i++) { double dd = a[i] - sum; sq += dd * dd; }
			sq = Math.Sqrt(sq / a.Length) + 1e-9;
			for (int i = 0; i < a.Length; i++) a[i] = mean + (float)((a[i] - sum) / sq) * std;
		}

		/// <summary>
		/// Writes only slice z's texels, so parallel calls never share an element; x runs fastest,
		/// then y, then z, as SetPixels expects.
		/// </summary>
		private static void FillSlice(
			int z, int size, float[] r, float[] g, float[] b, float[] pa, float[] wl
		)
		{
			for (int y = 0; y < size; y++)
				for (int x = 0; x < size; x++)
				{
					float u = (float)x / size;
					float v = (float)y / size;
					float w = (float)z / size;
					int i = x + y * size + z * size * size;
					r[i] = PerlinFbm(u, v, w, 1u);
					g[i] = PerlinFbm(u, v, w, 101u);
					b[i] = PerlinFbm(u, v, w, 201u);
					pa[i] = PerlinFbm(u, v, w, 301u);
					wl[i] = WorleyFbm(u, v, w);
				}
		}

		public static Texture3D Create(int size)
		{
			if (cache != null) return cache;
			int n = size * size * size;
			float[] r = new float[n], g = new float[n], b = new float[n], wl = new float[n], pa = new float[n];
			// bucket (z): each slice is independent → filled on parallel threads;
			// the output is identical to the serial path.
			try
			{
				Parallel.For(0, size, delegate (int z)
				{
					FillSlice(z, size, r, g, b, pa, wl);
				});
			}
			catch (Exception)
			{
				// The fill is deterministic, so recomputing every slice serially overwrites any
				// partial parallel output with the same values.
				for (int z = 0; z < size; z++) FillSlice(z, size, r, g, b, pa, wl);
			}
			// Normalize RGB to mean 0.5, deviation 0.16:
			Normalize(r, 0.5f, 0.16f);
			Normalize(g, 0.5f, 0.16f);
			Normalize(b, 0.5f, 0.16f);
			Normalize(pa, 0.5f, 0.12f); // per-puff variance
			Normalize(wl, 0.0f, 1.0f); // zero-mean, unit deviation

			bool floatOk = SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf);
			TextureFormat fmt = floatOk ? TextureFormat.RGBAHalf : TextureFormat.RGBA32;
			Texture3D tex = new Texture3D(size, size, size, fmt, false);
			tex.wrapMode = TextureWrapMode.Repeat;
			tex.filterMode = FilterMode.Bilinear;
			tex.hideFlags = HideFlags.HideAndDontSave;

			if (floatOk)
			{
				Color[] pixels = new Color[n];
				for (int i = 0; i < n; i++)
				{
					// Alpha averages 0.5: with wl = 1 and pa = 0.62 it is 0.5 + 0.2 + 0.12 = 0.82
					// before clamping.
					float a = Mathf.Clamp01(0.5f + 0.2f * wl[i] + (pa[i] - 0.5f));
					pixels[i] = new Color(Mathf.Clamp01(r[i]), Mathf.Clamp01(g[i]), Mathf.Clamp01(b[i]), a);
				}
				tex.SetPixels(pixels);
			}
			else
			{
				Color32[] pixels = new Color32[n];
				for (int i = 0; i < n; i++)
				{
					float a = Mathf.Clamp01(0.5f + 0.2f * wl[i] + (pa[i] - 0.5f));
					pixels[i] = new Color32(
						(byte)(Mathf.Clamp01(r[i]) * 255f),
						(byte)(Mathf.Clamp01(g[i]) * 255f),
						(byte)(Mathf.Clamp01(b[i]) * 255f),
						(byte)(a * 255f)
					);
				}
				tex.SetPixels32(pixels);
			}
			// Skips mipmaps and releases the CPU copy, leaving the texture unreadable from script.
			tex.Apply(false, true);
			cache = tex;
			return tex;
		}

	}
}
