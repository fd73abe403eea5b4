/*
 * Keeps one IValue per CO number and wires it to KNX output. SetupValue registers a callback on
 * the value that writes through the supplied write callback and, when notification is enabled,
 * also raises RaiseKnxValueSentEvent. SetValue hands the new value to the stored IValue, which
 * decides whether that callback fires, and returns its ValueSetState. Every SetValue call is
 * passed to the value logger, including calls for numbers that were never set up.
 */
using EChargeIIApp.Tools;
using EChargeIIApp.Values;
using System;
using System.Collections.Generic;

namespace EChargeIIApp
{
    public class KnxValueSender : IKnxValueSender
    {
        private readonly IValueLogger _valueLogger;
        private readonly Action<uint, object> _writeValueCallback;
        private readonly Dictionary<uint, IValue> _values = new Dictionary<uint, IValue>();

        /// <summary>
        /// Uses a new ValueLogger when none is supplied.
        /// </summary>
        public KnxValueSender(Action<uint, object> writeValueCallback) : this(writeValueCallback, new ValueLogger())
        {
        }

        public KnxValueSender(Action<uint, object> writeValueCallback, IValueLogger valueLogger)
        {
            _writeValueCallback = writeValueCallback;
            _valueLogger = valueLogger;
        }

        public void SetupValue(uint coNumber, IValue initialValue)
        {
            SetupValue(coNumber, initialValue, new ValueLogSettings());
        }

        public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings)
        {
            SetupValue(coNumber, initialValue, valueLogSettings, NotifyDependentCaller.Disabled);
        }

        public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings, NotifyDependentCaller notifyDependentCaller)
        {
            if (notifyDependentCaller == NotifyDependentCaller.Disabled)
            {
                // The lambda captures coNumber, so the write always goes to the number this value
                // was set up under.
                initialValue.AddCallback(val => SendValueToKnx(coNumber, val));
            }
            else
            {
                initialValue.AddCallback(val => SendValueToKnxAndNotify(coNumber, val));
            }

            // A repeated setup for the same number replaces the stored value.
            if (!_values.ContainsKey(coNumber))
            {
                _values.Add(coNumber, initialValue);
            }
            else
            {
                _values[coNumber] = initialValue;
            }

            _valueLogger?.SetupLogSettings(coNumber, valueLogSettings);
        }

        public ValueSetState SetValue(uint coNumber, object value)
        {
            var valueSetState = ValueSetState.Undefined;
            // Numbers that were never set up touch no value and report Undefined, but they are
            // still logged.
            if (_values.ContainsKey(coNumber))
            {
                valueSetState = _values[coNumber].SetValue(value);
            }

            _valueLogger?.ExecuteLog(coNumber, value, valueSetState);
            return valueSetState;
        }

        /// <summary>
        /// Raised only for values set up with a NotifyDependentCaller other than Disabled, and only
        /// after the write callback has returned.
        /// </summary>
        public virtual event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;

        private void SendValueToKnx(uint coNumber, object value)
        {
            _writeValueCallback(coNumber, value);
        }

        private void SendValueToKnxAndNotify(uint coNumber, object value)
        {
            _writeValueCallback(coNumber, value);
            RaiseKnxValueSentEvent?.Invoke(this, new KnxValueSentEventArgs(coNumber, value));
        }
    }
}
