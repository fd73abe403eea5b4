/*
 * Reduces a reading to one current for the load calculation. The one-phase variant uses only L1
 * and remembers the last L1. The three-phase variant remembers each phase and returns the largest.
 * Stored values start at zero, so a missing phase falls back to its last known value or zero.
 */
using log4net;
using UnitValues;

namespace DLM
{
    internal abstract class WorstPhaseDeterminator
    {
        public abstract CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue);

        protected ILog Logger { get; }

        protected WorstPhaseDeterminator()
        {
            // GetType gives the concrete subclass, so each variant logs under its own name.
            Logger = LogManager.GetLogger(this.GetType().FullName);
        }
    }

    internal class WorstPhaseDeterminatorOnePhase : WorstPhaseDeterminator
    {
        private CurrentValue _current = CurrentValue.CurrentZero;

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug($"Received {newValue}.");

            // Stays true only when neither L2 nor L3 is present; then a reading without L1 repeats
            // the last L1.
            var expectedValue = true;
            if (newValue.CurrentL2 != null)
            {
                Logger.Warn("Received current value for unexpected phase L2. Ignoring");
                expectedValue = false;
            }
            if (newValue.CurrentL3 != null)
            {
                Logger.Warn("Received current value for unexpected phase L3. Ignoring");
                expectedValue = false;
            }

            // L1 is used even when L2 or L3 were present; those are only warned about.
            if (newValue.CurrentL1 != null)
            {
                Logger.Debug($"Received {newValue.CurrentL1}. Forward it.");
                _current = newValue.CurrentL1;
                return _current;
            }

            if (expectedValue)
            {
                Logger.Debug($"Forward {_current}");
                return _current;
            }

            // Reached only when L1 is missing and L2 or L3 is present.
            Logger.Error("Invalid reading");
            return null;
        }
    }

    internal class WorstPhaseDeterminatorThreePhases : WorstPhaseDeterminator
    {
        private CurrentValue _currentL1 = CurrentValue.CurrentZero;
        private CurrentValue _currentL2 = CurrentValue.CurrentZero;
        private CurrentValue _currentL3 = CurrentValue.CurrentZero;

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug($"Received {newValue}.");
            if( newValue.CurrentL1 != null )
            {
                _currentL1 = newValue.CurrentL1;
            }

            if( newValue.CurrentL2 != null )
            {
                _currentL2 = newValue.CurrentL2;
            }

            if (newValue.CurrentL3 != null)
            {
                _currentL3 = newValue.CurrentL3;
            }

            // Example: L1 8, L2 12, L3 10 gives 12. A later reading with only L3 15 gives 15,
            // because L1 and L2 keep their stored values. On a tie L2 wins over L1, and L3 wins
            // only if strictly larger.
            var worstPhase = (_currentL1 > _currentL2) ? _currentL1 : _currentL2;
            if (_currentL3 > worstPhase)
                worstPhase = _currentL3;

            Logger.Debug($"Forward {worstPhase}");
            return worstPhase;
        }
    }
}
