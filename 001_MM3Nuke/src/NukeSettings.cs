namespace MM3Nuke
{
    // Snapshot of a warhead's per-fire settings, plus the per-detonation visual tuning.
    public class NukeSettings
    {
        public float cloudLifetime = 1500f;
        public float particleQuality = 1.0f;
        public bool physicsEffects = true;
        public bool destroyBuildings = true;
        public bool destroyUnloadedVessels = true;
        public bool groundFires = true;
        public float soundVolume = 1.0f;
        public float flashStrength = 1.0f;
        public float lightIntensity = 1.0f;
        public float humidity = -1f;
        public float windSpeed = 1.0f;
        public float cloudSpeed = 1.0f;
        public float shockStrength = 1.0f;
        public float tintScale = 0.5f;

        /// <summary>
        /// Against sea-level pressure of 101.325 kPa, 25 kPa is about a quarter of an atmosphere of
        /// overpressure.
        /// </summary>
        public float blastResistance = 25f;             // kPa needed to cripple a building
        /// <summary>
        /// 35 kPa is roughly a third of sea-level pressure.
        /// </summary>
        public float vesselKillKPa = 35f;               // kPa that kills vessels
        public float buildingKillKPa = 35f;

        public bool cinematicCamera = true;
        public bool shake = true;
        public bool smokeTrails = true;
    }
}
