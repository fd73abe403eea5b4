/*
 * Picks the phase switcher for a charge point: the real switcher when PhaseSwitchingPossible is
 * set, otherwise the dummy.
 */
using System;
using HardwareComponents.Interfaces.ChargePoints;
using log4net;
using Schedulers;

namespace HardwareComponents.ChargePoints
{
    public static class ExternalPhaseSwitcherCreator
    {
        public static IExternalPhaseSwitcher Create(ChargePointParameters p, IScheduler scheduler, IExternalPhaseSwitcher mock = null)
        {
            IExternalPhaseSwitcher switcher;
            
            if (p.PhaseSwitchingPossible)
            {
                // PhaseSwitchDelay becomes the wait before the contactor signal. The settle wait
                // is fixed at five seconds.
                switcher = new ExternalPhaseSwitcher(p.Slot, scheduler, p.PhaseSwitchDelay, TimeSpan.FromSeconds(5));
            }
            else
            {
                switcher = new ExternalPhaseSwitcherDummy(p.Slot, scheduler);
            }

            return switcher;
        }
    }
}
