using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Swings the umbilical arm away on its hinge at the scheduled time and back again a
    /// minute after ignition. NaN means no retract was scheduled, which leaves the arm where
    /// the site built it.
    /// </summary>
    public class SiloUmbilicalDrive : MonoBehaviour
    {
        /// <summary>
        /// This is the full swing in degrees about local z, reached when f is 1.
        /// </summary>
        public const float Angle = 80f;
        public const double RetractTime = 0.6;
        private double retractUT = double.NaN;
        private double ignitionUT;

        public static SiloUmbilicalDrive For(Transform arm)
        {
            SiloUmbilicalDrive c = arm.GetComponent<SiloUmbilicalDrive>();
            // There is at most one drive per arm, and repeat calls return the same component.
            return c != null ? c : arm.gameObject.AddComponent<SiloUmbilicalDrive>();
        }

        /// <summary>One schedule per launch, the arm moves down at retractAt and stays down until a
        /// minute after ignition, or not at all with NaN.</summary>
        public void Schedule(double retractAt, double ignitionAt)
        {
            retractUT = retractAt;
            ignitionUT = ignitionAt;
            Apply();
        }

        private void OnEnable() { Apply(); }
        private void Update() { Apply(); }

        private void Apply()
        {
            float f = 0f;
            if (!double.IsNaN(retractUT))
            {
                double now = SiloDoorDrive.FrameUT();
                // The arm returns on the doors' timing, starting CloseDelay after ignition and
                // taking CloseTime.
                double closeAt = ignitionUT + SiloDoorDrive.CloseDelay;
                // A schedule more than 30 s ahead of the retract is dropped, and the arm stays at
                // rest.
                if (now < retractUT - 30.0)
                {
                    retractUT = double.NaN;
                }
                else if (now < retractUT)
                {
                    f = 0f;
                }
                else if (now < retractUT + RetractTime)
                {
                    // The swing is eased over 0.6 s, so it starts and stops without a jump in
                    // speed.
                    f = (float)SiloDoorDrive.Smoother((now - retractUT) / RetractTime);
                }
                else if (now < closeAt)
                {
                    f = 1f;
                }
                else if (now < closeAt + SiloDoorDrive.CloseTime)
                {
                    f = (float)(1 - SiloDoorDrive.Smoother((now - closeAt) / SiloDoorDrive.CloseTime));
                }
                else
                {
                    retractUT = double.NaN;
                }
            }
            // This overwrites the whole local rotation, so x and y are always zero.
            transform.localRotation = Quaternion.Euler(0f, 0f, Angle * f);
        }
    }
}
