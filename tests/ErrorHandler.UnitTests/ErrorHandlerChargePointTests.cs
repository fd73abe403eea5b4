/*
 * Checks how a charge point's error handler turns set and cleared errors into three events:
 * whether any error is active, the text of the most severe one, and its LED code. EventLog records
 * these events as short strings, and Take returns and clears them, so each assertion sees only
 * what the latest calls raised. No events are raised before StartEventing, which reports the
 * current state once. Configuration errors can only be set before that call.
 */
using System;
using System.Collections.Generic;
using ErrorHandler;
using ErrorHandler.Errors;

namespace ErrorHandler.UnitTests
{
    /// <summary>Records the three common error events of a handler as short strings.</summary>
    internal class EventLog
    {
        public readonly List<string> Entries = new List<string>();
        /// <summary>
        /// Keeps the hash carried by the latest activity event.
        /// </summary>
        public ErrorHasher.ErrorHash? LastHash;

        public EventLog(ErrorHandlerBase handler)
        {
            handler.ErrorCurrentlyActiveChanged += (s, e) => { Entries.Add("active:" + e.IsActive); LastHash = e.ErrorHash; };
            handler.LastErrorChanged += (s, e) => Entries.Add("text:" + e.Value);
            handler.LedCodeChanged += (s, e) => Entries.Add("led:" + e.Code);
        }

        public string Take()
        {
            // The entries are joined with spaces, so an empty log gives an empty string.
            var s = string.Join(" ", Entries);
            Entries.Clear();
            return s;
        }
    }

    public class ErrorHandlerChargePointTests
    {
        private static (ErrorHandlerChargePoint, EventLog) Started()
        {
            var eh = new ErrorHandlerChargePoint(1);
            var log = new EventLog(eh);
            eh.StartEventing();
            // Starting with no error raises all three events once: inactive, the text No Error and
            // LED -1.
            Assert.Equal("active:False text:No Error led:-1", log.Take());
            return (eh, log);
        }

        /// <summary>
        /// Each row holds the events expected when the error is set, the call that sets it and the
        /// call that clears it.
        /// </summary>
        public static TheoryData<string, Action<ErrorHandlerChargePoint>, Action<ErrorHandlerChargePoint>> SetAndClear => new()
        {
            { "active:True text:WrongCharger led:3", e => e.SetWrongChargerError(), e => e.UnsetWrongChargerError() },
            { "active:True text:NotReachable led:3", e => e.SetChargePointNotReachableError(), e => e.UnsetChargePointNotReachableError() },
            { "active:True text:ChargerError", e => e.SetChargePointSpecificError(), e => e.UnsetChargePointSpecificError() },
            { "active:True text:DLM InvCurrent led:3", e => e.SetLoadManagementInvalidCurrentError(), e => e.UnsetLoadManagementInvalidCurrentError() },
            { "active:True text:Comm led:3",
                e => e.SetChargePointError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, 7),
                e => e.SetChargePointError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, 7) },
            // meter errors carry text but leave the LED dark
            { "active:True text:EMeter Comm",
                e => e.SetExternalElectricMeterError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.Communication, 7),
                e => e.SetExternalElectricMeterError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.NoError, 7) },
            { "active:True text:EMeterNotReach", e => e.SetExternalElectricMeterNotReachableError(), e => e.UnsetExternalElectricMeterNotReachableError() },
            { "active:True text:EMeter Error", e => e.SetExternalElectricMeterSpecificError(), e => e.UnsetExternalElectricMeterSpecificError() },
        };

        [Theory]
        [MemberData(nameof(SetAndClear))]
        public void SetSignalsErrorAndClearKeepsText(string setEvents, Action<ErrorHandlerChargePoint> set, Action<ErrorHandlerChargePoint> clear)
        {
            var (eh, log) = Started();
            set(eh);
            // LED -1 equals the initial state, so such errors raise no LED event
            Assert.Equal(setEvents, log.Take());
            set(eh);
            Assert.Equal("", log.Take());
            clear(eh);
            // Clearing raises the inactive event, plus the return to LED -1 only for errors that
            // had lit LED 3. The text keeps naming the last error.
            Assert.Equal(setEvents.Contains("led:") ? "active:False led:-1" : "active:False", log.Take());
            // Clearing an error that is no longer set raises nothing.
            clear(eh);
            Assert.Equal("", log.Take());
        }

        [Fact]
        public void MostSevereActiveErrorWins()
        {
            var (eh, log) = Started();
            eh.SetExternalElectricMeterNotReachableError();          // 30
            Assert.Equal("active:True text:EMeterNotReach", log.Take());
            eh.SetChargePointSpecificError();                        // 50 outranks every meter error
            Assert.Equal("text:ChargerError", log.Take());
            eh.SetLoadManagementInvalidCurrentError();               // 90
            Assert.Equal("text:DLM InvCurrent led:3", log.Take());
            eh.SetChargePointNotReachableError();                    // 80: lower, nothing changes
            Assert.Equal("", log.Take());
            // With 90 gone, 80 is the most severe, and since both light LED 3 only the text
            // changes.
            eh.UnsetLoadManagementInvalidCurrentError();
            Assert.Equal("text:NotReachable", log.Take());
            eh.UnsetChargePointNotReachableError();
            // Back at 50 the LED returns to -1, because ChargerError lights none.
            Assert.Equal("text:ChargerError led:-1", log.Take());
            eh.UnsetChargePointSpecificError();
            Assert.Equal("text:EMeterNotReach", log.Take());
            eh.UnsetExternalElectricMeterNotReachableError();
            // With no error left only the inactive event is raised, and the text keeps naming the
            // last error.
            Assert.Equal("active:False", log.Take());
        }

        [Fact]
        public void SameSourceReplacesItsErrorAndOtherIdentifiersStaySeparate()
        {
            var (eh, log) = Started();
            eh.SetChargePointError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, 0x1234);
            // The hash text shows the identifier 0x1234 as 1234 after the double colon.
            Assert.Equal("0002::1234", log.LastHash.ToString());
            // A read error on the same identifier is a second entry beside the write error, so
            // clearing the write error leaves the charge point in error.
            eh.SetChargePointError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, 0x1234);
            eh.SetChargePointError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, 0x1234);
            // All of these events come from the first set, because the read set and the write
            // clear raise nothing.
            Assert.Equal("active:True text:Comm led:3", log.Take());
            eh.SetChargePointError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, 0x1234);
            Assert.Equal("active:False led:-1", log.Take());
        }

        [Theory]
        [InlineData(FunctionSpecificErrors.ValueOutOfRange, "ValOutOfRange")]
        [InlineData(FunctionSpecificErrors.OperationCurrentlyNotPossible, "OpNotPossible")]
        public void ShortLivedErrorsAreSignalledButNotKept(FunctionSpecificErrors error, string text)
        {
            var (eh, log) = Started();
            // Set as a write error on identifier 3, this raises a text but no LED event.
            eh.SetChargePointError(ErrorToOperationRelationship.Write, error, 3);
            Assert.Equal("active:True text:" + text, log.Take());
            // the next recomputation no longer sees it
            eh.UnsetWrongChargerError();
            Assert.Equal("active:False", log.Take());
        }

        [Fact]
        public void NoEventsBeforeStartEventingThenCurrentStateOnce()
        {
            var eh = new ErrorHandlerChargePoint(2);
            var log = new EventLog(eh);
            // Both errors are recorded, although no event is raised yet.
            eh.SetChargePointNotReachableError();
            eh.SetExternalElectricMeterSpecificError();
            Assert.Equal("", log.Take());
            eh.StartEventing();
            // Only the more severe of the two is reported: NotReachable, with LED 3.
            Assert.Equal("active:True text:NotReachable led:3", log.Take());
            // A second StartEventing raises nothing and does not throw.
            eh.StartEventing();
            Assert.Equal("", log.Take());
        }

        [Theory]
        [InlineData(true, "active:True text:Conf Charger led:5")]
        [InlineData(false, "active:True text:Conf EMeter led:5")]
        public void ConfigurationErrorsOnlyBeforeStartAndOutrankRuntimeErrors(bool chargePoint, string startEvents)
        {
            var eh = new ErrorHandlerChargePoint(3);
            var log = new EventLog(eh);
            // A method group selects which configuration error this case sets.
            Action setConfig = chargePoint ? eh.SetChargePointConfigurationError : eh.SetExternalElectricMeterConfigurationError;
            setConfig();
            Assert.Equal("", log.Take());
            eh.StartEventing();
            Assert.Equal(startEvents, log.Take());
            // Once eventing has started, a configuration error can no longer be set.
            Assert.Throws<InvalidOperationException>(setConfig);
            // Runtime errors raise nothing while the configuration error, with LED 5, remains the
            // most severe.
            eh.SetLoadManagementInvalidCurrentError();
            eh.SetChargePointNotReachableError();
            Assert.Equal("", log.Take());
        }
    }
}
