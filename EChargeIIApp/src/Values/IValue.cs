/*
 * A settable value with attachable callbacks. SetValue reports through ValueSetState whether the
 * value changed internally, changed from KNX, or stayed unchanged.
 */
using System;

namespace EChargeIIApp.Values
{
    public enum SendOnValueChanged
    {
        Disabled,
        Enabled
    }

    public enum ValueSetState
    {
        Undefined,
        ChangedInternal,
        ChangedKnx,
        Unchanged
    }


    public interface IValue
    {
        void AddCallback(Action<object> cb);
        ValueSetState SetValue(object newVal);
    }
}
