/*
 * Flight stages: idle, silo door, three ascents, coast, shroud jettison, post-boost bus steps,
 * then done or aborted.
 */
namespace MM3Guidance {
    public enum Phase {
        Idle, SiloDoor,
        Ascent1, Ascent2, Ascent3,
        Coast, ShroudJettison,
        // PBV (Post-Boost Vehicle): Trennung und Bus-Manoever
        BusSeparation, BusSepBurn, BusPlan, BusTurn, BusBurn, BusAlign, BusHold, BusTrim, BusBrake, BusRelease, BusCruise,
        Done, Aborted
    }
}
