/*
 * On each frame with N pressed and an Alt key held, picks a point on the current body and calls
 * NukeDetonation.Spawn with physics effects, building destruction and unloaded-vessel destruction
 * switched off, then shows a notice.
 */
using UnityEngine;

namespace MM3Nuke
{
    // Test/debug helper: Alt + N spawns a 335 kt detonation 1500 m above the terrain,
    // 10 km ahead along the camera's heading (Shift makes it a ground burst):
    // same visuals, zero damage.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class NukePreview : MonoBehaviour
    {
        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.N)) return;
            if (!Input.GetKey(KeyCode.LeftAlt)
                && !Input.GetKey(KeyCode.RightAlt)
                && !Input.GetKey(KeyCode.AltGr)) return;
            bool ground = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            CelestialBody body = FlightGlobals.currentMainBody;
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            if (body == null || cam == null) return;

            Vector3d cp = cam.transform.position;
            Vector3d up = (cp - body.position).normalized;
            // Projects the view direction onto the local horizontal plane; looking straight up or
            // down leaves almost nothing, so the camera's up vector is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, (Vector3)up);
            if (fwd.sqrMagnitude < 1e-4f)
                fwd = Vector3.ProjectOnPlane(cam.transform.up, (Vector3)up);
            // The straight 10 km offset ends above the curved surface; the latitude and longitude
            // taken from it put the burst back on the terrain.
            Vector3d point = cp + (Vector3d)fwd.normalized * 10000.0;

            double lat = body.GetLatitude(point, false), lon = body.GetLongitude(point, false);
            double terrain = body.TerrainAltitude(lat, lon, true);
            // Over ocean, negative terrain heights are clamped so the burst sits on the water
            // surface.
            if (body.ocean && terrain < 0) terrain = 0;
            double alt = ground ? 0.0 : 1500.0;
            Vector3d world = body.GetWorldSurfacePosition(lat, lon, terrain + alt);

            var settings = new NukeSettings {
                physicsEffects = false, destroyBuildings = false, destroyUnloadedVessels = false
            };
            NukeDetonation.Spawn(body, world, 335.0, settings, false);
            ScreenMessages.PostScreenMessage("Preview – no damage", 4f,
                                             ScreenMessageStyle.UPPER_CENTER);
        }
    }
}
