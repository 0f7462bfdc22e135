using UnityEngine;

namespace MM3Nuke
{
    // ------------------------------------------------------------------
    //  Reference + evolving state at simulation time t (seconds), per burst.
    // ------------------------------------------------------------------
    public struct CloudState
    {
        /// <summary>
        /// Being a struct, each copy is independent, so a method changing a passed state must
        /// return it or take it by ref. A default instance has every field zero, fade included.
        /// </summary>
        public float t;       // sim seconds since detonation
        public float Rfb;     // fireball/dome radius
        public float kelvin;  // effective temperature
        public float glow;    // incandescence 0..1
        public float lum;     // white-hot intensity 0..1
        public float h;       // cap-plume top height
        public float a;       // plume horizontal radius
        public float bH, bV;  // interior buoyancy fields (height / vertical)
        public float Rcap;    // cap radius
        public float vrise;   // rise rate m/s
        public float omega;   // plume rotation rad/s
        public float toroid;  // stratification morph 0..1
        public float flat;    // ring flatness 0..1
        public float yBot;    // cap bottom height (smooth morph)
        public float stemR, stemTop, capStem; // stem contribution to foreground extent
        public float fade;    // overall opacity
    }

    // ------------------------------------------------------------------
    //  Per-frame render environment.
    // ------------------------------------------------------------------
    public struct NukeEnv
    {
        /// <summary>
        /// A default value leaves daylight at 0 (night) and every colour black with zero alpha,
        /// until the frame's values are filled in.
        /// </summary>
        public Vector3 cam;
        public Vector3 sun;
        public Color sunColor;   // sun-driven light color (time of day)
        public Color ambient;    // ambient light color
        public Color sky;        // sky colour (tod-driven; distinct from hot sun)
        public float daylight;   // 0 night .. 1 day
        public float dt;         // dt in seconds
    }
}
