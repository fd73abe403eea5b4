/*
 * Checks the gateway's error handler. Initialization errors are collected before StartEventing and
 * reported there by severity, and eventing can start only once. Per-slot invalid-current errors
 * share one common error state with the smart meter timeout and overcurrent. Create adds a
 * listener that logs each slot event as slotN:True or slotN:False among the common events, in the
 * order they are raised.
 */
using System;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;

namespace ErrorHandler.UnitTests
{
    public class ErrorHandlerGatewayTests
    {
        private static (ErrorHandlerGateway, EventLog) Create()
        {
            var eh = new ErrorHandlerGateway();
            var log = new EventLog(eh);
            eh.LoadManagementInvalidCurrentChanged += (s, e) => log.Entries.Add($"slot{e.Slot}:{e.IsInvalidCurrentErrorActive}");
            return (eh, log);
        }

        private static (ErrorHandlerGateway, EventLog) Started()
        {
            var (eh, log) = Create();
            // Without initialization errors, StartEventing returns NoError and raises the initial
            // state.
            Assert.Equal(InitialState.NoError, eh.StartEventing());
            Assert.Equal("active:False text:No Error led:-1", log.Take());
            return (eh, log);
        }

        [Theory]
        [InlineData("Conf Charger", InitializationErrors.ChargerConfigInvalid)]
        [InlineData("Conf NoCharger", InitializationErrors.NoChargerConfigured)]
        [InlineData("ContactSupport", InitializationErrors.ChargerConfigInvalid, InitializationErrors.ContactSupport)]
        [InlineData("ContactSupport", InitializationErrors.ContactSupport, InitializationErrors.DynamicLoadManagementMissingAssociation)]
        // equal severity: the first one stays
        [InlineData("DLM MaxCurrent", InitializationErrors.DynamicLoadManagementMaxCurrentTooLow, InitializationErrors.ExternalElectricMeterConfigInvalid)]
        public void MostSevereInitializationErrorIsReportedAtStart(string text, params InitializationErrors[] errors)
        {
            // Errors set before the start raise nothing, and each row's errors are set in the
            // order listed. ContactSupport wins over both a charger configuration error and a
            // missing DLM association, whichever comes first.
            var (eh, log) = Create();
            foreach (var error in errors)
            {
                eh.SetInitializationError(error);
            }
            Assert.Equal("", log.Take());
            // Any initialization error makes StartEventing return HasInitializationError and show
            // the most severe one with LED 5.
            Assert.Equal(InitialState.HasInitializationError, eh.StartEventing());
            Assert.Equal($"active:True text:{text} led:5", log.Take());
        }

        [Fact]
        public void StartEventingOnlyOnceAndInitializationErrorsOnlyBefore()
        {
            var (eh, log) = Started();
            // Unlike the charge point handler, this handler throws on a second start.
            Assert.Throws<InvalidOperationException>(() => eh.StartEventing());
            Assert.Throws<InvalidOperationException>(() => eh.SetInitializationError(InitializationErrors.ContactSupport));
            Assert.Equal("", log.Take());
        }

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        [InlineData(3u)]
        [InlineData(4u)]
        [InlineData(5u)]
        public void InvalidCurrentPerSlot(uint slot)
        {
            var (eh, log) = Started();
            eh.SetLoadManagementInvalidCurrent(slot);
            // The common error turns on with the first invalid slot, and the slot event follows
            // the common events.
            Assert.Equal($"active:True text:DLM InvCurrent led:3 slot{slot}:True", log.Take());
            // the slot event repeats, the error state does not
            eh.SetLoadManagementInvalidCurrent(slot);
            Assert.Equal($"slot{slot}:True", log.Take());
            // clearing another slot leaves this one set
            eh.UnsetLoadManagementInvalidCurrent(slot % 5 + 1);
            Assert.Equal($"slot{slot % 5 + 1}:False", log.Take());
            eh.UnsetLoadManagementInvalidCurrent(slot);
            // Clearing the only set slot clears the common error and its LED before the slot event
            // is raised.
            Assert.Equal($"active:False led:-1 slot{slot}:False", log.Take());
        }

        [Theory]
        [InlineData(0u)]
        [InlineData(6u)]
        public void SlotOutsideOneToFiveThrows(uint slot)
        {
            var (eh, log) = Started();
            // Both calls throw without raising any event.
            Assert.Throws<ArgumentOutOfRangeException>(() => eh.SetLoadManagementInvalidCurrent(slot));
            Assert.Throws<ArgumentOutOfRangeException>(() => eh.UnsetLoadManagementInvalidCurrent(slot));
            Assert.Equal("", log.Take());
        }

        [Fact]
        public void ErrorStaysWhileAnySlotHasInvalidCurrent()
        {
            var (eh, log) = Started();
            eh.SetLoadManagementInvalidCurrent(1);
            eh.SetLoadManagementInvalidCurrent(3);
            log.Take();
            eh.UnsetLoadManagementInvalidCurrent(1);
            // Slot 3 still holds the error, so only the slot event is raised.
            Assert.Equal("slot1:False", log.Take());
            eh.UnsetLoadManagementInvalidCurrent(3);
            Assert.Equal("active:False led:-1 slot3:False", log.Take());
        }

        [Fact]
        public void SmartMeterTimeoutOutranksOvercurrentOutranksInvalidCurrent()
        {
            var (eh, log) = Started();
            eh.SetDlmSmartMeterTimeout();
            Assert.Equal("active:True text:SmartMeterTOut led:3", log.Take());
            // Overcurrent and slot 2's invalid current both rank below the timeout, so only the
            // slot event shows.
            eh.SetOvercurrent();
            eh.SetLoadManagementInvalidCurrent(2);
            Assert.Equal("slot2:True", log.Take());
            eh.UnsetDlmSmartMeterTimeout();
            // All three errors share LED 3, so moving between them raises only text events.
            Assert.Equal("text:OverCurrent", log.Take());
            eh.UnsetOvercurrent();
            Assert.Equal("text:DLM InvCurrent", log.Take());
            eh.UnsetLoadManagementInvalidCurrent(2);
            Assert.Equal("active:False led:-1 slot2:False", log.Take());
            eh.SetOvercurrent();
            // Set alone again, overcurrent raises the full set of events.
            Assert.Equal("active:True text:OverCurrent led:3", log.Take());
        }
    }
}
