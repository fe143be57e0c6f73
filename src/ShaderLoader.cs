/*
 * Loads the VolumetricSmoke/Puff shader once from the platform's asset bundle under GameData and
 * caches it; after the first call the tried flag returns the same result, null included, without
 * retrying or logging again.
 */
using System.IO;
using UnityEngine;

namespace VolumetricSmoke
{
	public static class ShaderLoader
	{
		private static Shader cached;
		private static bool tried;

		public static Shader Load()
		{
			if (tried) return cached;
			tried = true;

			bool win = Application.platform == RuntimePlatform.WindowsPlayer;
			bool mac = Application.platform == RuntimePlatform.OSXPlayer;
			bool linux = Application.platform == RuntimePlatform.LinuxPlayer;
			// Only standalone Windows, macOS and Linux players map to a bundle; the editor and
			// other platforms get null.
			string bundleName = win ? "vs-windows.bundle" : (mac ? "vs-macos.bundle" : (linux ? "vs-linux.bundle" : null));
			if (bundleName == null)
			{
				Debug.LogError("[VolumetricSmoke] plataforma no soportada: " + Application.platform);
				return null;
			}

			string path = Path.Combine(
				Path.Combine(KSPUtil.ApplicationRootPath, "GameData/VolumetricSmoke/Shaders"),
				bundleName
			);
			if (!File.Exists(path))
			{
				Debug.LogError("[VolumetricSmoke] falta el bundle de shaders: " + path);
				return null;
			}

			AssetBundle bundle = AssetBundle.LoadFromFile(path);
			if (bundle == null)
			{
				Debug.LogError("[VolumetricSmoke] no se pudo cargar el bundle (¿Unity 2019.4.18f1?)");
				return null;
			}

			Shader[] all = bundle.LoadAllAssets<Shader>();
			// Takes the first shader with the exact name; other shaders in the bundle are ignored.
			foreach (Shader s in all)
			{
				if (s.name == "VolumetricSmoke/Puff")
				{
					cached = s;
					break;
				}
			}

			if (cached == null)
				Debug.LogError("[VolumetricSmoke] shader VolumetricSmoke/Puff no está en el bundle");

			return cached;
		}
	}
}
