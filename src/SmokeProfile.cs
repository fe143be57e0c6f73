/*
 * Holds one named set of smoke look values together with the property tags an engine must have or
 * must lack for the profile to apply.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke
{
    public class SmokeProfile
    {
        public string name = "Default";
        public readonly List<string> requires = new List<string>();
        public readonly List<string> excludes = new List<string>();
        public int priority;
        public bool enabled = true;
        public float density = 0.5f;
        public float radius = 1f;
        public float lifetime = 1f;
        public float growth = 1f;
        public float rise = 0.12f;
        public float groundEffect = 1f;
        public float glow = 1f;
        public Color color = new Color(0.92f, 0.92f, 0.92f, 1f);

        /// <summary>
        /// Empty lists match any props; one missing required tag or one present excluded tag
        /// rejects the profile.
        /// </summary>
        public bool Satisfies(List<string> props)
        {
            for (int i = 0; i < requires.Count; i++) if (!props.Contains(requires[i])) return false;
            for (int i = 0; i < excludes.Count; i++) if (props.Contains(excludes[i])) return false;
            return true;
        }
    }
}
