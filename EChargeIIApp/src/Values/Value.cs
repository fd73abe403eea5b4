using System;
using System.Collections.Generic;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// Keeps the last value set. A new value that differs from it replaces it and, when sending on
    /// change is enabled, goes to every callback; otherwise it is only kept (ChangedInternal).
    /// </summary>
    public class Value : IValue
    {
        private readonly List<Action<object>> _callbacks = new List<Action<object>>();
        private readonly SendOnValueChanged _sendOnValueChanged;
        private bool _hasValue;
        private object _lastValue;

        public Value(SendOnValueChanged sendOnValueChanged = SendOnValueChanged.Enabled)
        {
            _sendOnValueChanged = sendOnValueChanged;
        }

        public void AddCallback(Action<object> cb)
        {
            lock (_callbacks)
            {
                _callbacks.Add(cb);
            }
        }

        public ValueSetState SetValue(object newVal)
        {
            Action<object>[] callbacks;
            lock (_callbacks)
            {
                if (_hasValue && !IsChanged(_lastValue, newVal))
                {
                    return ValueSetState.Unchanged;
                }
                _hasValue = true;
                _lastValue = newVal;
                if (_sendOnValueChanged == SendOnValueChanged.Disabled)
                {
                    return ValueSetState.ChangedInternal;
                }
                callbacks = _callbacks.ToArray();
            }

            // The callbacks run outside the lock, as they write to the bus.
            Send(callbacks, newVal);
            return ValueSetState.ChangedKnx;
        }

        /// <summary>
        /// Sends the last value again (cyclic sending); does nothing before a first value was set.
        /// </summary>
        public void Resend()
        {
            Action<object>[] callbacks;
            object lastValue;
            lock (_callbacks)
            {
                if (!_hasValue)
                {
                    return;
                }
                callbacks = _callbacks.ToArray();
                lastValue = _lastValue;
            }
            Send(callbacks, lastValue);
        }

        protected virtual bool IsChanged(object lastValue, object newValue) => !Equals(lastValue, newValue);

        protected virtual object ToKnxValue(object value) => value;

        private void Send(Action<object>[] callbacks, object value)
        {
            var knxValue = ToKnxValue(value);
            foreach (var cb in callbacks)
            {
                cb(knxValue);
            }
        }
    }
}
