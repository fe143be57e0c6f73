/*
 * Plain data pairing a dust color with an amount; no behavior.
 */
using UnityEngine;

namespace VolumetricSmoke
{
	public class DustInfo
	{
		public Color color;
		public float amount;
	}
}
