/*
 * Translates the pair of raw states read from the charge point, a ChargepointState and an
 * AmtronState, into one ChargePointStatus. The AmtronState chooses the outer case. Where that
 * state is not decisive on its own, the ChargepointState refines it. Error, StandbyAuthorize and
 * Terminated map directly without looking at the ChargepointState. Any pair not listed, including
 * enum values outside the named ones, is logged as an error and returned as
 * ChargePointStatus.Illegal instead of throwing, so callers receive Illegal as an ordinary result.
 */
namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointMennekes_XtraPremium_ChargePointStateEvaluator
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ChargePointMennekes_XtraPremium_ChargePointStateEvaluator).FullName);

        /// <summary>
        /// Static and free of state apart from logging, so the same pair always yields the same
        /// status. Example: AmtronState.Charging with ChargepointState.C2 gives Charging, while
        /// Pause with C2 falls to the default and gives Illegal, because Pause accepts only B1, C1
        /// and D1 (and Il).
        /// </summary>
        public static ChargePointStatus ParseChargePointStatus(ChargePointMennekes_XtraPremium.ChargepointState chargepointState, ChargePointMennekes_XtraPremium.AmtronState amtronState)
        {
            switch (amtronState)
            {
                // In Pause only B1, C1 and D1 are accepted, and all three map to Interrupted
                // whatever their letter; A states and any state ending in 2 are Illegal here.
                case ChargePointMennekes_XtraPremium.AmtronState.Pause:
                    switch (chargepointState)
                    {
                        case ChargePointMennekes_XtraPremium.ChargepointState.B1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.C1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.D1:
                            return ChargePointStatus.Interrupted;
                        // Il maps to Error under every AmtronState whose case inspects the
                        // ChargepointState.
                        case ChargePointMennekes_XtraPremium.ChargepointState.Il:
                            return ChargePointStatus.Error;
                        default:
                            Logger.Error($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
                            return ChargePointStatus.Illegal;
                    }
                // While Charging the letter decides the status and the digit is ignored: B gives
                // PluggedIn, C gives Charging and D gives ChargingAndVentilation, while A states
                // are Illegal.
                case ChargePointMennekes_XtraPremium.AmtronState.Charging:
                    switch (chargepointState)
                    {
                        case ChargePointMennekes_XtraPremium.ChargepointState.B1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.B2:
                            return ChargePointStatus.PluggedIn;
                        case ChargePointMennekes_XtraPremium.ChargepointState.C1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.C2:
                            return ChargePointStatus.Charging;
                        case ChargePointMennekes_XtraPremium.ChargepointState.D1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.D2:
                            return ChargePointStatus.ChargingAndVentilation;
                        case ChargePointMennekes_XtraPremium.ChargepointState.Il:
                            return ChargePointStatus.Error;
                        default:
                            Logger.Error($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
                            return ChargePointStatus.Illegal;
                    }
                case ChargePointMennekes_XtraPremium.AmtronState.Error:
                    return ChargePointStatus.Error;
                // Idle accepts only A states, which give Available, or Il; a B, C or D state while
                // Idle is Illegal.
                case ChargePointMennekes_XtraPremium.AmtronState.Idle:
                    switch (chargepointState)
                    {
                        case ChargePointMennekes_XtraPremium.ChargepointState.Il:
                            return ChargePointStatus.Error;
                        case ChargePointMennekes_XtraPremium.ChargepointState.A1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.A2:
                            return ChargePointStatus.Available;
                        default:
                            Logger.Error($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
                            return ChargePointStatus.Illegal;
                    }
                case ChargePointMennekes_XtraPremium.AmtronState.StandbyAuthorize:
                    return ChargePointStatus.ManualStartupRequired;
                // StandbyConnect accepts A and B states only; a C or D state here is Illegal.
                case ChargePointMennekes_XtraPremium.AmtronState.StandbyConnect:
                    switch (chargepointState)
                    {
                        case ChargePointMennekes_XtraPremium.ChargepointState.A1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.A2:
                            return ChargePointStatus.Available;
                        case ChargePointMennekes_XtraPremium.ChargepointState.B1:
                        case ChargePointMennekes_XtraPremium.ChargepointState.B2:
                            return ChargePointStatus.PluggedIn;
                        case ChargePointMennekes_XtraPremium.ChargepointState.Il:
                            return ChargePointStatus.Error;
                        default:
                            Logger.Error($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
                            return ChargePointStatus.Illegal;
                    }
                case ChargePointMennekes_XtraPremium.AmtronState.Terminated:
                    return ChargePointStatus.Terminated;
                // Reached for AmtronState values not named above, such as a raw number cast to the
                // enum; the g format logs the member name, or the number if it is undefined.
                default:
                    Logger.Error($"Unknown or illegal Chargepoint / Amtron-State: {chargepointState:g} / {amtronState:g}");
                    return ChargePointStatus.Illegal;
            }
        }
    }
}
