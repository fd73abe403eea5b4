/*
 * Holds back writes to a CO until the CO it depends on has reached one of a configured set of
 * states. SetupDependencies records, for each gated CO, the CO it waits on and the accepted
 * states, and starts tracking that CO's state at Undefined. SetValue either forwards the value
 * through the set-value callback or parks it as pending. For tracked COs it also records the state
 * the callback returned. When OnRaiseKnxValueSentEvent reports that a tracked CO was sent, every
 * pending value waiting on that CO is replayed through the callback.
 */
using System;
using System.Collections.Generic;
using EChargeIIApp.Values;
using log4net;

namespace EChargeIIApp
{
    public class KnxValueSenderCoDependent : IKnxValueSenderCoDependent
    {
        /// <summary>
        /// Keyed by the gated CO. The filter names the CO it waits on and the states of that CO
        /// that let a write through.
        /// </summary>
        private readonly Dictionary<uint, KnxValueSetCoFilter> _coFilters = new Dictionary<uint, KnxValueSetCoFilter>();
        /// <summary>
        /// Pending value per gated CO. Null means nothing is pending, so a pending null cannot be
        /// told apart from no pending value.
        /// </summary>
        private readonly Dictionary<uint, object> _coLastValues = new Dictionary<uint, object>();
        /// <summary>
        /// Holds the last state the callback returned for each CO that some filter waits on.
        /// </summary>
        private readonly Dictionary<uint, ValueSetState> _dependentCoValueSetState = new Dictionary<uint, ValueSetState>();
        private readonly Func<uint, object, ValueSetState> _setValueCallback;

        public KnxValueSenderCoDependent(Func<uint, object, ValueSetState> setValueCallback)
        {
            Logger = LogManager.GetLogger(GetType().FullName + ": ");
            _setValueCallback = setValueCallback;
        }

        private ILog Logger { get; }

        public void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter)
        {
            _coFilters[coNumber] = knxValueSetCoFilter;
            lock (_dependentCoValueSetState)
            {
                // Registering a filter resets the waited-on CO's state to Undefined. Gated writes
                // are then held until that CO is set again, unless Undefined is among the accepted
                // states.
                _dependentCoValueSetState[knxValueSetCoFilter.DependentAbsoluteCo] = ValueSetState.Undefined;
            }
        }

        public ValueSetState SetValue(uint coNumber, object value)
        {
            if (_setValueCallback == null)
            {
                Logger.Error("Missing delegate to set value.");
                return ValueSetState.Undefined;
            }

            // Example: CO 10 waits on CO 20 and accepts only state X. While CO 20's recorded state
            // is Undefined, SetValue(10, v) stores v, replacing any earlier pending value, and
            // returns Undefined.
            if (!CheckDependentValueSetState(coNumber))
            {
                lock (_coLastValues)
                {
                    _coLastValues[coNumber] = value;
                }
                return ValueSetState.Undefined;
            }

            // A write that passes the gate discards any pending value, so a later send of the
            // waited-on CO cannot replay an older value over it.
            lock (_coLastValues)
            {
                if (_coLastValues.ContainsKey(coNumber))
                {
                    _coLastValues[coNumber] = null;
                }
            }

            var valueSetState = _setValueCallback.Invoke(coNumber, value);

            // Only COs that some filter waits on have their result recorded; results for other COs
            // are ignored.
            UpdateDependentCoState(coNumber, valueSetState);

            return valueSetState;
        }

        public void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e)
        {
            lock (_dependentCoValueSetState)
            {
                if (_dependentCoValueSetState.ContainsKey(e.CoNumber))
                {
                    // The replay, including the set-value callback calls, runs while this lock is
                    // held.
                    OnDependentValueSentToKnx(e.CoNumber);
                }
            }
        }

        /// <summary>
        /// Returns true when the CO has no filter or the CO it waits on is not tracked. Otherwise
        /// it returns true only if that CO's recorded state is in the accepted list.
        /// </summary>
        private bool CheckDependentValueSetState(uint coNumber)
        {
            if (_coFilters.ContainsKey(coNumber))
            {
                var knxValueSetCoFilter = _coFilters[coNumber];
                var dependentCo = knxValueSetCoFilter.DependentAbsoluteCo;
                lock (_dependentCoValueSetState)
                {
                    if (_dependentCoValueSetState.ContainsKey(dependentCo))
                    {
                        return knxValueSetCoFilter.ValueSetStates.Contains(_dependentCoValueSetState[dependentCo]);
                    }
                }
            }
            return true;
        }

        private void UpdateDependentCoState(uint coNumber, ValueSetState valueSetState)
        {
            lock (_dependentCoValueSetState)
            {
                if (_dependentCoValueSetState.ContainsKey(coNumber))
                {
                    _dependentCoValueSetState[coNumber] = valueSetState;
                }
            }
        }

        /// <summary>
        /// Replays through the callback directly rather than through SetValue, so a replayed write
        /// is neither gated again nor recorded as a state.
        /// </summary>
        private void OnDependentValueSentToKnx(uint dependentCo)
        {
            foreach (var coFilter in _coFilters)
            {
                if (coFilter.Value.DependentAbsoluteCo == dependentCo)
                {
                    object value = null;
                    lock (_coLastValues)
                    {
                        if (_coLastValues.ContainsKey(coFilter.Key))
                        {
                            if (_coLastValues[coFilter.Key] != null)
                            {
                                value = _coLastValues[coFilter.Key];
                                _coLastValues[coFilter.Key] = null;
                            }
                        }
                    }
                    if (value != null)
                    {
                        _setValueCallback.Invoke(coFilter.Key, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pairs the CO to wait on with the states of that CO that allow the gated write.
    /// </summary>
    public struct KnxValueSetCoFilter
    {
        public KnxValueSetCoFilter(uint dependentAbsoluteCo, List<ValueSetState> valueSetStates)
        {
            DependentAbsoluteCo = dependentAbsoluteCo;
            ValueSetStates = valueSetStates;
        }

        public uint DependentAbsoluteCo { get; }

        public List<ValueSetState> ValueSetStates { get; set; }
    }

    /// <summary>
    /// Carries the CO number and the value just written, which feed the dependent-state tracking.
    /// </summary>
    public class KnxValueSentEventArgs : EventArgs
    {
        public KnxValueSentEventArgs(uint coNumber, object value)
        {
            CoNumber = coNumber;
            Value = value;
        }

        public uint CoNumber { get; }

        public object Value { get; }
    }
}
