/*
 * One puff or capsule segment ready to draw: centre, axis, half-length, radius, density, noise seed,
 * life fraction, noise offset and phase, its squared camera distance for sorting, and a colour.
 */
using UnityEngine;

namespace VolumetricSmoke
{
    public struct DrawPuff
    {
        public Vector3 cen, ax, pn;
        public float hl, r, dens, seed, age01, ps, d2;
        public Color32 col;
    }
}
