/*
 * Records at rollout whether each part came from the VAB or the SPH, keyed by craftID, and lets
 * each vessel resolve and persist that origin from its root part while it sits at prelaunch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricSmoke {
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class RolloutWatcher : MonoBehaviour {
        public static readonly Dictionary<uint, bool> FromVab = new Dictionary<uint, bool>();

        void Awake() {
            // Lives across scene loads so the rollout subscription and the dictionary survive.
            DontDestroyOnLoad(gameObject);
            GameEvents.OnVesselRollout.Add(OnRollout);
        }
        void OnRollout(ShipConstruct ship) {
            if (ship == null) return;
            bool vab = ship.shipFacility == EditorFacility.VAB;
            for (int i = 0; i < ship.parts.Count; i++)
                FromVab[ship.parts[i].craftID] = vab;
        }
    }

    /// <summary>
    /// VAB-vs-SPH origin of a vessel, taken from the rollout event while the vessel sits at
    /// prelaunch and then kept in the persistent field.
    /// </summary>
    public class VabOrigin : VesselModule {
        [KSPField(isPersistant = true)] public int origin;   // 0 = unset, 1 = VAB, 2 = SPH

        public bool IsFromVab() {
            // Only resolves while unset and at prelaunch; after that the persisted value is kept,
            // and without a dictionary entry it stays 0 and reads as not from the VAB.
            if (origin == 0 && vessel != null && vessel.situation == Vessel.Situations.PRELAUNCH
                && vessel.rootPart != null
                && RolloutWatcher.FromVab.TryGetValue(vessel.rootPart.craftID, out bool v))
                origin = v ? 1 : 2;
            return origin == 1;
        }
    }
}
