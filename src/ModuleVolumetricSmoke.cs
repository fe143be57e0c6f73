/*
 * Per-part config fields: an off switch, a profile name and two scale factors.
 */
using UnityEngine;

namespace VolumetricSmoke
{
	public class ModuleVolumetricSmoke : PartModule
	{
		[KSPField]
		public bool disable = false;
		[KSPField]
		public string profile = "";
		[KSPField]
		public float radiusScale = 1f;
		[KSPField]
		public float densityScale = 1f;
	}
}
