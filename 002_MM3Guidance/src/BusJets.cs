using System.Collections.Generic;
using UnityEngine;

namespace MM3Guidance
{
   /* Mod-local fire channel for the RCS jets of one part. One pulse is
    * planned at a time: a turn through one or two jets, or a translation
    * along the reference axis through a jet group, with a rest between
    * pulses. Each fire draws propellant from the part's own tanks. */
   public class BusJets
   {
      /// <summary>
      /// One entry per thruster transform; several entries can share a module.
      /// </summary>
      private class Jet
      {
         public Transform t;
         public ModuleRCS module;
         public bool backaway;
         public float thrust;
         public float isp;
      }

      private const float MinPulse = 0.001f;
      private const float MaxPulse = 0.600f;
      private const float Rest = 0.8f;      /* rest between pulses */
      private const float RateDeadband = 0.001f; /* turn errors at or below this are ignored */

      /* While a main engine burns the pulses are capped shorter and the
       * rest between them is cut short. */
      public bool EngineBurning;
      private const float BurnMaxPulse = 0.25f; /* s */
      private const float BurnRest = 0.05f;     /* s */

      /* translation requests at or below this are ignored */
      private const float TrimDeadband = 0.002f;
      /* cost weight of the translation a turning pair adds, per unit of
       * its linear acceleration */
      private const float SideForceCost = 5.0f;
      /* cost weight of the torque a pair spills off the wanted axis */
      private const float SpillTorquePenalty = 1.5f;

      private readonly Part part;

      public bool Ok => jets.Count > 0;
      public int LastPulseJets { get; private set; }
      /// <summary>
      /// Seconds left in the current pulse and in the rest after it.
      /// </summary>
      private float pulseLeft;
      private float restLeft;
      /// <summary>
      /// Set for backward translation pulses so the next plan follows with no rest.
      /// </summary>
      private bool steadyBurn;
      /// <summary>
      /// Starts false, so Tick acts until TakeOver(false) is called.
      /// </summary>
      private bool released;
      public double BackawayImpulse; /* Ns delivered by the backaway jets */
      public int BackawayFired;
      public int BackawayStarved; /* bleed orders that wanted the jets but had no propellant to run them */

      private readonly List<Jet> jets = new List<Jet>();
      private readonly List<Jet> firing = new List<Jet>();
      /* turn errors above this go before any translation */
      private const float TurnFirst = 0.0035f;
      /* a translation pulse is cut short so that its own torque adds no
       * more than this body rate */
      private const float TrimSpinLimit = 0.0035f;

      /* longest translation pulse forward, and backward on the backaway jets */
      private const float MaxTrimPulse = 0.5f;
      private const float MaxBrakeBurn = 3.0f;
      /* A turn runs only through pairs at least this fraction as
       * authoritative on the wanted axis as the strongest pair. */
      private const float MinAuthority = 0.4f;

      public BusJets(Part part)
      {
         this.part = part;
         if (part == null)
         {
            return;
         }
         foreach (ModuleRCS m in part.FindModulesImplementing<ModuleRCS>())
         {
            if (m.thrusterTransforms == null)
            {
               continue;
            }
            // Isp is read at zero pressure, is 280 s when the module has no curve, and is floored
            // at 50 s, which bounds the propellant per fire.
            float isp = m.atmosphereCurve != null ? m.atmosphereCurve.Evaluate(0f) : 280f;
            foreach (Transform t in m.thrusterTransforms)
            {
               jets.Add(new Jet
               {
                  t = t,
                  module = m,
                  backaway = m.thrusterTransformName == "RCSbackaway",
                  thrust = m.thrusterPower,
                  isp = Mathf.Max(50f, isp)
               });
            }
         }
      }

      /* Guidance on: the stock RCS modules are switched off and the mod
       * fires the jets. Off: the stock modules are restored and the mod
       * fires nothing. */
      public void TakeOver(bool on)
      {
         foreach (Jet j in jets)
         {
            j.module.rcsEnabled = !on;
         }
         released = !on;
         if (!on)
         {
            // A running pulse is dropped; restLeft and steadyBurn are kept.
            firing.Clear();
            pulseLeft = 0f;
         }
      }

      /* A backaway order fires the backaway jets every tick. Otherwise a
       * new pulse is planned once the rest has run out, and fired for its
       * length. */
      public void Tick(Vessel v, Vector3 turnError, Vector3 trimDv, bool backaway, float dt)
      {
         if (released || part == null || part.Rigidbody == null)
         {
            return;
         }
         // Backaway jets fire at full share on every tick of the order, apart from pulse and rest
         // timing.
         if (backaway)
         {
            foreach (Jet j in jets)
            {
               if (j.backaway)
               {
                  if (Fire(j, dt, 1f))
                  {
                     // Impulse is charged per jet that drew propellant, at full thrust for the
                     // whole tick.
                     BackawayImpulse += j.thrust * dt;
                     BackawayFired++;
                  }
                  /* no propellant: the bleed order could not be filled; counted
                     and reported instead of charging an impulse that never
                     happened */
                  else
                  {
                     BackawayStarved++;
                  }
               }
            }
         }
         if (pulseLeft <= 0f)
         {
            firing.Clear();
            if (restLeft > 0f)
            {
               /* while a main engine burns, the rest is capped at BurnRest */
               restLeft = EngineBurning ? Mathf.Min(restLeft - dt, BurnRest) : restLeft - dt;
            }
            else
            {
               /* a backaway order suppresses translation planning */
               Plan(v, turnError, backaway ? Vector3.zero : trimDv);
            }
         }
         if (pulseLeft > 0f && firing.Count > 0)
         {
            // The last tick of a pulse fires a fraction: 0.03 s at 0.02 s ticks fires full, then
            // half.
            float share = Mathf.Clamp01(pulseLeft / Mathf.Max(dt, 1e-4f));
            foreach (Jet j in firing)
            {
               // A jet that cannot draw propellant stays off, but the pulse still counts down.
               Fire(j, dt, share);
            }
            pulseLeft -= dt;
            if (pulseLeft <= 0f)
            {
               /* a backward translation pulse is followed by the next plan
                * at once; any other pulse is followed by a rest */
               restLeft = steadyBurn ? 0f : EngineBurning ? BurnRest : Rest;
               steadyBurn = false;
            }
         }
         LastPulseJets = pulseLeft > 0f ? firing.Count : 0;
      }

      private bool Fire(Jet j, float dt, float share)
      {
         // Propellant mass F·dt / (Isp·g0), with g0 = 9.80665.
         double tonnes = j.thrust * dt * share / (j.isp * 9.80665);
         if (!Burn(j.module, tonnes))
         {
            /* a tank that cannot feed the jet holds it off instead of
               firing it on credit */
            return false;
         }
         Vector3 force = -j.t.up * (j.thrust * share);
         part.Rigidbody.AddForceAtPosition(force, j.t.position, ForceMode.Force);
         // The flame level is 1 whatever the share.
         JetFlameDrive.Set(j.t, 1f);
         return true;
      }

      /* RCS propellants come from the part's tanks, in the tanks' own
       * resource units. */
      private static bool Burn(ModuleRCS m, double tonnes)
      {
         // With no propellant list, or no known density, the jet fires without drawing anything.
         if (m.propellants == null || m.propellants.Count == 0)
         {
            return true;
         }
         /* density of the propellant mix: the tank holds resource units, the
            engine takes tonnes */
         double density = 0.0;
         foreach (Propellant p in m.propellants)
         {
            PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(p.name);
            if (def != null)
            {
               density += p.ratio * def.density;
            }
         }
         if (density <= 0.0)
         {
            return true;
         }
         /* each propellant is requested; a return under half the request
            counts the fire as failed */
         double units = tonnes / density;
         bool ok = true;
         foreach (Propellant p in m.propellants)
         {
            // Each propellant is requested separately; what was drawn is kept even when the fire
            // counts as failed.
            if (m.part.RequestResource(p.name, p.ratio * units) < p.ratio * units * 0.5)
            {
               ok = false;
            }
         }
         return ok;
      }

      /* A turn error above TurnFirst goes first, then a translation, then
       * any smaller turn. */
      private void Plan(Vessel v, Vector3 turnError, Vector3 trimDv)
      {
         // If no jet qualifies for the larger turn, a translation is tried, then the turn again.
         if (turnError.magnitude > TurnFirst && TryTurn(v, turnError))
         {
            return;
         }
         if (TryTrim(v, trimDv))
         {
            return;
         }
         TryTurn(v, turnError);
      }

      /* angular acceleration of a world-space torque through the vessel's
         moments of inertia */
      private static Vector3 Alpha(Vessel v, Vector3 torque)
      {
         // Inertia is taken as diagonal in the reference transform's axes; each moment is floored
         // at 1e-3 so a zero cannot divide.
         Transform t = v.ReferenceTransform;
         Vector3 moi = v.MOI;
         Vector3 local = Quaternion.Inverse(t.rotation) * torque;
         Vector3 inv = new Vector3(local.x / Mathf.Max(moi.x, 1e-3f), local.y / Mathf.Max(moi.y, 1e-3f), local.z / Mathf.Max(moi.z, 1e-3f));
         return t.rotation * inv;
      }

      /* A turn through one jet or a pair of jets, backaway jets excluded,
       * chosen by the least cost per unit of authority on the wanted axis. */
      private bool TryTurn(Vessel v, Vector3 turnError)
      {
         if (turnError.magnitude <= RateDeadband)
         {
            return false;
         }
         Vector3 com = v.CoM;
         // Mass floored at 0.05 so the ratio below stays finite.
         float mass = Mathf.Max(0.05f, v.GetTotalMass());
         Vector3 wantAxis = turnError.normalized;
         /* authority of the strongest single jet or pair on the wanted axis */
         float strongest = 0f;
         // j starts at i, and j == i stands for the single jet.
         for (int i = 0; i < jets.Count; i++)
         {
            for (int j = i; j < jets.Count; j++)
            {
               if (jets[i].backaway || jets[j].backaway)
               {
                  continue;
               }
               Vector3 torque = Torque(jets[i], com) + (j != i ? Torque(jets[j], com) : Vector3.zero);
               strongest = Mathf.Max(strongest, Vector3.Dot(Alpha(v, torque), wantAxis));
            }
         }
         float bestCost = float.MaxValue;
         float best = 0f;
         Jet bestA = null, bestB = null;
         for (int i = 0; i < jets.Count; i++)
         {
            Jet a = jets[i];
            if (a.backaway)
            {
               continue;
            }
            for (int j = i; j < jets.Count; j++)
            {
               Jet b = jets[j];
               if (b != a && b.backaway)
               {
                  continue;
               }
               Vector3 force = Force(a) + (b != a ? Force(b) : Vector3.zero);
               Vector3 torque = Torque(a, com) + (b != a ? Torque(b, com) : Vector3.zero);
               Vector3 pair = Alpha(v, torque);
               float along = Vector3.Dot(pair, wantAxis);
               // With the strongest at 2.0, anything below 0.8 along the wanted axis is skipped.
               if (along <= 1e-4f || along < MinAuthority * strongest)
               {
                  continue;
               }
               /* rotation off the wanted axis, relative to the rotation along it */
               float spill = (pair - wantAxis * along).magnitude / along;
               // More rotation off the axis than on it is rejected.
               if (spill > 1f)
               {
                  continue;
               }
               /* cost per unit of authority: the spilled rotation and the
                * translation the pair adds are both charged */
               float cost = (1f + SpillTorquePenalty * spill) / along + SideForceCost * (force.magnitude / mass) / along;
               if (cost < bestCost)
               {
                  bestCost = cost;
                  best = along;
                  bestA = a;
                  bestB = i != j ? b : null;
               }
            }
         }
         if (bestA == null)
         {
            return false;
         }
         /* pulse length from the error and the chosen authority; a tiny one
            is skipped */
         float need = turnError.magnitude / Mathf.Max(best, 1e-4f);
         if (need < 0.0005f)
         {
            return false;
         }
         Start(bestA, bestB, Mathf.Clamp(need, MinPulse, EngineBurning ? BurnMaxPulse : MaxPulse));
         return true;
      }

      /* Translation along the reference axis: forward through the
       * non-backaway jets, backward through the backaway jets, all of the
       * group together. The pulse length follows from the wanted change and
       * the group's acceleration, capped so its torque stays small. */
      private bool TryTrim(Vessel v, Vector3 trimDv)
      {
         if (trimDv.magnitude <= TrimDeadband)
         {
            return false;
         }
         Vector3 rUp = v.ReferenceTransform.up;
         float along = Vector3.Dot(trimDv, rUp);
         if (Mathf.Abs(along) <= TrimDeadband)
         {
            return false;
         }
         bool fwd = along > 0f; /* the wanted translation is along reference up */
         Vector3 com = v.CoM;
         float mass = Mathf.Max(0.05f, v.GetTotalMass());
         List<Jet> sel = new List<Jet>();
         Vector3 force = Vector3.zero, torque = Vector3.zero;
         foreach (Jet j in jets)
         {
            // Forward takes every non-backaway jet and backward every backaway jet, whichever way
            // each points; only the net force along the axis counts.
            if (j.backaway != fwd)
            {
               sel.Add(j);
               force += Force(j);
               torque += Torque(j, com);
            }
         }
         float proj = Vector3.Dot(force, fwd ? rUp : -rUp) / mass;
         if (sel.Count == 0 || proj <= 1e-4f)
         {
            return false;
         }
         // 0.1 over a net 0.5 gives 0.2 s; if the group's torque gives 0.05 rad/s², the spin cap
         // cuts it to 0.07 s.
         float length = Mathf.Abs(along) / proj;
         float spinAccel = Alpha(v, torque).magnitude;
         if (spinAccel > 1e-5f)
         {
            length = Mathf.Min(length, TrimSpinLimit / spinAccel);
         }
         if (length < 0.0005f)
         {
            return false;
         }
         firing.Clear();
         firing.AddRange(sel);
         /* a backward pulse skips the rest that follows it */
         steadyBurn = !fwd;
         // A length between 0.0005 and MinPulse passes the check above and is raised to MinPulse.
         pulseLeft = Mathf.Clamp(length, MinPulse, fwd ? MaxTrimPulse : MaxBrakeBurn);
         return true;
      }

      /* pulse bookkeeping: the shared rest state is armed only when the pulse
       * ends, from this tick */
      private void Start(Jet a, Jet b, float length)
      {
         // restLeft is not touched here; Tick arms it when the pulse ends.
         firing.Clear();
         firing.Add(a);
         if (b != null)
         {
            firing.Add(b);
         }
         pulseLeft = length;
      }

      private static Vector3 Force(Jet j)
      {
         // Thrust acts along the transform's negative up, as in Fire.
         return -j.t.up * j.thrust;
      }

      private static Vector3 Torque(Jet j, Vector3 com)
      {
         Vector3 r = j.t.position - com;
         // Torque about the given centre of mass, r × F.
         return Vector3.Cross(r, -j.t.up * j.thrust);
      }
   }

   /* ---- drop-guidance jet animation channel ----------------------------- */
   /* Flame level per thruster transform, set by BusJets whenever a jet
    * fires. Get reports it for 60 ms after the last fire; Active tells
    * whether any of the given jets fired within the last second. */
   public static class JetFlameDrive
   {
      /// <summary>
      /// Entries are keyed per transform and never removed.
      /// </summary>
      public static void Set(Transform t, float l)
      {
         level[t] = l;
         stamp[t] = Time.time;
      }
      public static bool Get(Transform t, out float l)
      {
         l = 0f;
         // A 60 ms window, measured in Unity's scaled game time.
         if (!stamp.TryGetValue(t, out float s) || Time.time - s > 0.06f)
         {
            return false;
         }
         l = level[t];
         return true;
      }
      public static bool Active(IEnumerable<Transform> ts)
      {
         foreach (Transform t in ts)
         {
            if (stamp.TryGetValue(t, out float s) && Time.time - s < 1f)
            {
               return true;
            }
         }
         return false;
      }
      private static readonly Dictionary<Transform, float> level = new Dictionary<Transform, float>();
      private static readonly Dictionary<Transform, float> stamp = new Dictionary<Transform, float>();
   }
}
