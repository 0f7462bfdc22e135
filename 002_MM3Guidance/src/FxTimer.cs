using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Winds down the launch fx under this object once the set time has passed: emitters stop
    /// emitting, particle systems stop and lights go out, then the timer switches itself off.
    /// </summary>
    public class FxTimer : MonoBehaviour
    {
        /// <summary>
        /// Far future until StopIn is called, so Update returns straight away before then.
        /// </summary>
        private float stopAt = float.MaxValue;

        public void StopIn(float seconds)
        {
            // Min keeps the earliest stop asked for. A later call can bring the stop forward but
            // never push it back.
            stopAt = Mathf.Min(stopAt, Time.time + seconds);
        }

        private void Update()
        {
            if (Time.time < stopAt)
            {
                return;
            }

            // The true argument also reaches inactive children, so fx switched off now are stopped
            // as well.
            foreach (KSPParticleEmitter e in GetComponentsInChildren<KSPParticleEmitter>(true))
            {
                e.emit = false;
            }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Stop();
            }
            foreach (Light l in GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            // The wind-down runs once. StopIn does not enable the timer again.
            enabled = false;
        }
    }
}
