using System;
using System.Collections.Generic;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// Guidance bus module: holds the target list, owns the vessel's GuidanceComputer and drives
    /// it from a single per-frame tick.
    /// </summary>
    public class MM3GuidanceModule : PartModule
    {
        [KSPField(isPersistant = true)]
        public bool windowOpen;
        [KSPField(isPersistant = true)]
        public string targetData = "";

        /// <summary>Deployment lead in km; negative when unset.</summary>
        [KSPField(isPersistant = true)]
        public float deployLeadKm = -1f;

        public TargetPoint[] targets;

        /// <summary>The guidance computer for this module's vessel.</summary>
        public GuidanceComputer computer;

        /// <summary>Every loaded instance of this module.</summary>
        public static readonly List<MM3GuidanceModule> Instances = new List<MM3GuidanceModule>();

        private int shownMounts = -1;
        private float nextMountCheck;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Decoded in every scene so OnSave always has a list to encode.
            targets = TargetCodec.Decode(targetData);

            if (!HighLogic.LoadedSceneIsFlight)
                return;

            // Adopt a live computer for this vessel across scene changes, keeping its targeting state.
            var existing = GuidanceComputer.Flights.Find(f => f.vessel == vessel);
            if (existing != null)
            {
                computer = existing;
                computer.busPart = part;
                // Adopting the computer's list keeps targets edited before the scene change, and
                // OnSave then encodes this shared list rather than the one just decoded.
                targets = computer.targets;
            }
            else
            {
                computer = new GuidanceComputer(vessel, part, targets);
            }
            computer.AttachControl();

            // Keeps a single entry per instance; OnDestroy removes it.
            if (!Instances.Contains(this))
                Instances.Add(this);

            // Runs at every flight start, so a motor saved as ignited or staged is stopped at
            // load.
            SilenceSeparationMotors();
        }

        /// <summary>
        /// Shuts down every ignited or staged separation motor on this vessel and clears its
        /// staged flag and effects.
        /// </summary>
        private void SilenceSeparationMotors()
        {
            if (vessel == null)
                return;
            foreach (var p in vessel.parts)
            {
                if (!GuidanceComputer.IsRole(p, "MM3-Mk12A"))
                    continue;
                foreach (var engine in p.FindModulesImplementing<ModuleEngines>())
                {
                    if (!engine.EngineIgnited && !engine.staged)
                        continue;
                    engine.Shutdown();
                    engine.EngineIgnited = false;
                    engine.staged = false;
                    engine.currentThrottle = 0f;
                    engine.DeactivateRunningFX();
                    engine.DeactivateLoopingFX();
                }
            }
        }

        public override void OnSave(ConfigNode node)
        {
            // With no targets, the loaded targetData is saved unchanged.
            if (targets != null)
                targetData = TargetCodec.Encode(targets);
            base.OnSave(node);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            if (computer != null)
                computer.DetachControl();
        }

        /// <summary>
        /// Per-frame drive. If the computer belongs to another vessel than ours, replace it with a
        /// new one for this vessel, then run separation effects, silos, the warp guard and guidance.
        /// </summary>
        public void Tick()
        {
            if (computer == null || vessel == null)
                return;

            // After undocking or decoupling, this part can end up on a different vessel. The old
            // computer is detached first, and the new one starts from this module's targets.
            if (computer.vessel != vessel)
            {
                computer.DetachControl();
                computer = new GuidanceComputer(vessel, part, targets);
                computer.AttachControl();
            }

            computer.DriveSeparationFx();
            computer.SiloTick();
            computer.LateReleaseWarpGuard();
            computer.FixedUpdate();
        }

        /// <summary>
        /// Shows the single or MIRV mount set according to how many warheads are attached, checked
        /// twice a second; in flight it is set only once.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextMountCheck)
                return;
            nextMountCheck = Time.time + 0.5f;
            // shownMounts is -1 until a mount set has been applied. In flight the set is fixed
            // after the first success; in other scenes it follows attachments.
            if (HighLogic.LoadedSceneIsFlight && shownMounts != -1)
                return;

            int n = 0;
            foreach (var child in part.children)
                if (GuidanceComputer.IsRole(child, "MM3-Mk12A"))
                    n++;
            // One mount set for zero or one warhead, MIRV for two or more; three Mk12A children
            // give 2.
            int want = n > 1 ? 2 : 1;
            if (want == shownMounts)
                return;

            var single = part.FindModelTransform("mm3_mounts_single");
            var mirv = part.FindModelTransform("mm3_mounts_mirv");
            // If neither mount transform exists, shownMounts stays -1, so the check repeats every
            // half second, even in flight.
            if (single == null && mirv == null)
                return;
            if (single != null)
                single.gameObject.SetActive(want == 1);
            if (mirv != null)
                mirv.gameObject.SetActive(want == 2);
            shownMounts = want;
        }

        /// <summary>Open or close the flight window.</summary>
        [KSPEvent(guiActive = true, guiActiveUnfocused = false, guiName = "NS-50 Guidance Computer")]
        public void ToggleWindow()
        {
            windowOpen = !windowOpen;
        }
    }
}
