/*
 * Reduces a smart meter reading to a single current, the highest phase current, with one variant
 * for each phase count. Both variants remember earlier values, so a reading that omits a phase
 * reuses the last value for that phase, starting from zero. The one-phase variant rejects readings
 * that carry only L2 or L3 by returning null; the three-phase variant always returns a value.
 */
using log4net;
using log4net.Repository.Hierarchy;
using UnitValues;

namespace LoadManagement
{
    internal abstract class WorstPhaseDeterminator
    {
        public abstract CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue);

        protected ILog Logger { get; }

        protected WorstPhaseDeterminator()
        {
            // GetType returns the concrete subclass, so each determinator logs under its own type
            // name.
            Logger = LogManager.GetLogger(GetType().FullName);
        }
    }

    internal class WorstPhaseDeterminatorOnePhase : WorstPhaseDeterminator
    {
        /// <summary>
        /// Last L1 value, zero until a reading with L1 arrives.
        /// </summary>
        private CurrentValue _current = CurrentValue.CurrentZero;

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug($"Received {newValue}.");

            // L2 or L3 mark the reading invalid, but this only matters when L1 is missing; for
            // example, L1 = 10 A with L2 also set still returns 10 A.
            var validReading = true;
            if (newValue.CurrentL2 != null)
            {
                Logger.Warn("Received current value for unexpected phase L2. Ignoring");
                validReading = false;
            }

            if (newValue.CurrentL3 != null)
            {
                Logger.Warn("Received current value for unexpected phase L3. Ignoring");
                validReading = false;
            }

            if (newValue.CurrentL1 != null)
            {
                Logger.Debug($"Received {newValue.CurrentL1}. Forward it.");
                _current = newValue.CurrentL1;

                return _current;
            }

            // An empty reading repeats the last L1, such as 10 A again, or zero if no L1 has
            // arrived yet. A reading with only L2 or L3 returns null, which the caller treats as
            // unusable.
            if (validReading)
            {
                Logger.Debug($"Forward {_current}");
                return _current;
            }
            else
            {
                Logger.Error("Invalid reading");
                return null;
            }
        }
    }

    internal class WorstPhaseDeterminatorThreePhases : WorstPhaseDeterminator
    {
        /// <summary>
        /// Per-phase memory starting at zero; a phase is overwritten only by a reading that reports
        /// it.
        /// </summary>
        private CurrentValue _currentL1 = CurrentValue.CurrentZero;
        private CurrentValue _currentL2 = CurrentValue.CurrentZero;
        private CurrentValue _currentL3 = CurrentValue.CurrentZero;

        public override CurrentValue DetermineWorstPhaseCurrent(SmartMeterReading newValue)
        {
            Logger.Debug($"Received {newValue}.");
            if (newValue.CurrentL1 != null)
            {
                _currentL1 = newValue.CurrentL1;
            }

            if (newValue.CurrentL2 != null)
            {
                _currentL2 = newValue.CurrentL2;
            }

            if (newValue.CurrentL3 != null)
            {
                _currentL3 = newValue.CurrentL3;
            }

            // Example: stored L1 10 A, L2 14 A and L3 12 A first give 14 A; L3 is not greater, so
            // the result is 14 A.
            var worstPhase = _currentL1 > _currentL2 ? _currentL1 : _currentL2;
            if (_currentL3 > worstPhase)
            {
                worstPhase = _currentL3;
            }

            Logger.Debug($"Forward {worstPhase}");
            return worstPhase;
        }
    }
}
