/*
 * Adds a warhead MODULE to selected PART configs while the game loading screen runs. The installer
 * waits one frame, then inserts a NukePartPatcher into the loading screen's loader list at
 * PartLoader's position, or at the end when PartLoader is absent. When that loader's StartLoad is
 * called, it reads the first MM3NUKE_WARHEAD node, copies its values into a new module on each
 * matching part, rewords the part's title and description, and then reports itself ready.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MM3Nuke
{
    // PartLoader recompiles and reloads configs after the database has loaded, so the
    // warhead module is injected *before* PartLoader gets to run.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class NukePartPatcherInstaller : MonoBehaviour
    {
        IEnumerator Start()
        {
            yield return null;

            var screen = LoadingScreen.Instance;
            if (screen == null || screen.loaders == null) {
                Debug.LogError("[MM3Nuke] no loading screen, Mk12A not patched");
                yield break;
            }
            // Stops a second patcher being inserted when the installer runs again.
            if (screen.loaders.Exists(l => l is NukePartPatcher)) yield break;

            int anchor = screen.loaders.FindIndex(l => l is PartLoader);
            // FindIndex returns −1 when PartLoader is absent; the patcher then goes last.
            if (anchor < 0) anchor = screen.loaders.Count;

            var go = new GameObject("MM3Nuke_PartPatcher");
            // Keeps the patcher's GameObject from being destroyed on scene loads while the loader
            // list still refers to it.
            DontDestroyOnLoad(go);
            screen.loaders.Insert(anchor, go.AddComponent<NukePartPatcher>());
        }
    }

    public class NukePartPatcher : LoadingSystem
    {
        private bool done;

        public override bool IsReady() => done;

        public override float ProgressFraction() => done ? 1f : 0f;

        public override string ProgressTitle() => "MM3Nuke: W78-Gefechtskopf";

        public override void StartLoad()
        {
            // Errors are only logged; done is still set so the loading screen does not wait
            // forever.
            try { Patch(); }
            catch (System.Exception ex) { Debug.LogException(ex); }
            done = true;
        }

        private static void Patch()
        {
            ConfigNode[] warheads = GameDatabase.Instance.GetConfigNodes("MM3NUKE_WARHEAD");
            if (warheads.Length == 0) {
                Debug.LogError("[MM3Nuke] MM3NUKE_WARHEAD node missing (GameData/MM3Nuke/MM3Nuke.cfg)");
                return;
            }
            // Only the first warhead node is used; any further ones are ignored.
            ConfigNode warhead = warheads[0];

            string[] targets = warhead.GetValues("part");
            if (targets.Length == 0) targets = new[] { "MM3-Mk12A" };

            int patched = 0;
            foreach (UrlDir.UrlConfig partConfig in GameDatabase.Instance.GetConfigs("PART")) {
                string partName = partConfig.config.GetValue("name");
                // Exact, case-sensitive match; a part with no name returns null and is skipped.
                if (System.Array.IndexOf(targets, partName) < 0) continue;

                bool already = false;
                foreach (ConfigNode module in partConfig.config.GetNodes("MODULE")) {
                    // A part that already carries the module gets no second copy.
                    if (module.GetValue("name") == "MM3NukeWarhead") already = true;
                }
                if (!already) {
                    ConfigNode module = new ConfigNode("MODULE");
                    module.AddValue("name", "MM3NukeWarhead");
                    foreach (ConfigNode.Value v in warhead.values) {
                        // The target list and node name stay out of the module, whose own name was
                        // already set.
                        if (v.name == "part" || v.name == "name") continue;
                        module.AddValue(v.name, v.value);
                    }
                    partConfig.config.AddNode(module);
                }

                // reflect the swap in the part's name and description
                string title = partConfig.config.GetValue("title");
                // SetValue with false only replaces an existing value and never adds one.
                if (title != null && title.Contains("(inert)"))
                    partConfig.config.SetValue("title", title.Replace("(inert)", "(W78)"), false);

                string desc = partConfig.config.GetValue("description");
                if (desc != null && desc.Contains("Inert."))
                    partConfig.config.SetValue("description",
                        desc.Replace("Inert.", "W78 warhead (335 kt, adjustable): radar airburst " +
                                               "or contact fuze, armed only after separation, " +
                                               "above the arming altitude and while descending."),
                        false);

                // Counts every matching part, including ones that already had the module.
                patched++;
            }

            Debug.Log("[MM3Nuke] warhead module added to " + patched + " part(s)");
        }
    }
}
