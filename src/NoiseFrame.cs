/*
 * Builds an orthonormal East/Up/North frame at a surface position from finite differences of three
 * nearby world positions, stored as axis vectors and as rows of a rotation-only world-to-frame
 * matrix.
 */
using UnityEngine;

namespace VolumetricSmoke
{
	// Tangent frame at a body surface position: x = East, y = radial (planet radius), z = North.
	public struct NoiseFrame
	{
		public Vector3 origin; // surface point (world)
		public Vector3 east;   // +X (world)
		public Vector3 up;     // +Y (radial, world)
		public Vector3 north;  // +Z (world)

		public Matrix4x4 worldToPlanet; // world direction → frame axes (rows: east, up, north)

		public static NoiseFrame Build(CelestialBody body, double lat, double lon, double alt)
		{
			NoiseFrame f = new NoiseFrame();
			Vector3d w = body.GetWorldSurfacePosition(lat, lon, alt);
			// Up comes from a point 100 m higher, east from one 0.01 degrees further in longitude.
			Vector3d wUp = body.GetWorldSurfacePosition(lat, lon, alt + 100.0);
			Vector3d wEast = body.GetWorldSurfacePosition(lat, lon + 0.01, alt);
			f.origin = (Vector3)w;
			f.up = ((Vector3)(wUp - w)).normalized;
			// Tangente East estable por proyección ortogonal.
			Vector3 east = (Vector3)(wEast - w);
			east -= f.up * Vector3.Dot(east, f.up);
			// Near the poles the longitude step barely moves, so east falls back to up crossed
			// with world forward.
			if (east.sqrMagnitude < 1e-8f) east = Vector3.Cross(f.up, Vector3.forward);
			f.east = east.normalized;
			f.north = Vector3.Cross(f.east, f.up).normalized;
			// Recomputing east from up and north makes all three axes mutually orthogonal.
			f.east = Vector3.Cross(f.up, f.north).normalized;

			Matrix4x4 m = Matrix4x4.identity;
			m.SetRow(0, new Vector4(f.east.x, f.east.y, f.east.z, 0f));
			m.SetRow(1, new Vector4(f.up.x, f.up.y, f.up.z, 0f));
			m.SetRow(2, new Vector4(f.north.x, f.north.y, f.north.z, 0f));
			m.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
			f.worldToPlanet = m;
			return f;
		}
	}
}
