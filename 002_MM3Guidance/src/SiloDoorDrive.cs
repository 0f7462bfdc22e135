using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Drives a silo's door panel open and closed along its local x axis from the schedule
    /// it is given.
    /// </summary>
    public class SiloDoorDrive : MonoBehaviour
    {
        public const float Travel = 11.55f; // each panel slides this far, half the 23.1 m opening

        /// <summary>
        /// Opening time, 2.4 s with speed that runs from nothing to a peak a third of the way
        /// along and back to nothing at the end of the travel, so the panel does not go to full
        /// speed all at once and does not stop dead against its housing either.
        /// </summary>
        public const double OpenTime = 2.4;

        /// <summary>
        /// Settle after opening: over 0.7 s the panels give a little further out and come back.
        /// </summary>
        private const double BufferTime = 0.7;
        private const float BufferGive = 0.07f;

        /// <summary>
        /// Time after ignition before the panels close again.
        /// </summary>
        public const double CloseDelay = 60.0;

        private double openUT = double.NaN;
        private double ignitionUT;

        /// <summary>Closing time, eased at both ends.</summary>
        public const double CloseTime = 20.0;

        /// <summary>
        /// The frame's own time, ahead of Planetarium.GetUniversalTime by up to a physics step,
        /// because Unity renders frames between the fixed updates. Under high time warp the
        /// universal time is used as it stands.
        /// </summary>
        public static double FrameUT()
        {
            double now = Planetarium.GetUniversalTime();
            if (TimeWarp.CurrentRateIndex > 0 && TimeWarp.WarpMode == TimeWarp.Modes.HIGH)
            {
                return now;
            }
            // Adds how far this frame is past the last fixed update. The clamp keeps it from being
            // negative or more than one physics step.
            return now + Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);
        }

        /// <summary>Quintic ease, zero speed entering and leaving.</summary>
        public static double Smoother(double x)
        {
            x = System.Math.Max(0, System.Math.Min(1, x));
            // This is 6x^5 - 15x^4 + 10x^3: 0 at 0, 0.5 at 0.5 and 1 at 1, with slope and
            // curvature zero at both ends.
            return x * x * x * (x * (6 * x - 15) + 10);
        }
        /// <summary>The component on this door, made when first asked for.</summary>
        public static SiloDoorDrive For(Transform door)
        {
            SiloDoorDrive d = door.GetComponent<SiloDoorDrive>();
            // There is at most one drive per door, and repeat calls return the same component.
            return d != null ? d : door.gameObject.AddComponent<SiloDoorDrive>();
        }

        /// <summary>
        /// One launch's worth of door: the doors open at openAt and close again a minute after
        /// ignition; with openAt NaN they stay shut.
        /// </summary>
        public void Schedule(double openAt, double ignitionAt)
        {
            openUT = openAt;
            ignitionUT = ignitionAt;
            Apply();
        }

        private void OnEnable() { Apply(); }
        private void Update() { Apply(); }

        private void Apply()
        {
            double x = 0;
            if (!double.IsNaN(openUT))
            {
                double now = FrameUT();
                // Closing starts CloseDelay after ignition whatever openUT is. An opening not done
                // by then still finishes first, because its branch is tested earlier.
                double closeAt = ignitionUT + CloseDelay;
                // A schedule more than 30 s in the future is dropped, and the panel stays shut.
                if (now < openUT - 30.0)
                {
                    openUT = double.NaN; // too far ahead of the schedule, drop it
                }
                else if (now < openUT)
                {
                    x = 0;
                }
                else if (now < openUT + OpenTime)
                {
                    double f = (now - openUT) / OpenTime;
                    // Speed is 12f(1-f)^2 times the average and peaks at f = 1/3 at 16/9 of it.
                    // For 11.55 m in 2.4 s that is about 8.6 m/s against the 4.8 m/s average.
                    x = Travel * (f * f * (6 - 8 * f + 3 * f * f)); // zero speed at each end, the peak in between
                }
                else if (now < closeAt)
                {
                    double dt = now - openUT - OpenTime;
                    x = Travel;
                    if (dt < BufferTime)
                    {
                        double f = dt / BufferTime;
                        double s = System.Math.Sin(System.Math.PI * f);
                        // The extra travel tops out near f = 0.41 at about 0.54 × 0.07 ≈ 0.04 m.
                        x += BufferGive * (s * s * (1 - f)); // zero speed at both ends
                    }
                }
                else if (now < closeAt + CloseTime)
                {
                    x = Travel * (1 - Smoother((now - closeAt) / CloseTime)); // slow at both ends, faster between
                }
                else
                {
                    // Past the end of the close the schedule is cleared. Here x = 0 matches where
                    // the close ended.
                    openUT = double.NaN;
                }
            }
            // This overwrites the whole local position, so the shut panel must sit at the local
            // origin and slide only along x.
            transform.localPosition = Vector3.right * (float)x;
        }
    }
}
