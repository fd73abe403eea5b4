/*
 * Sends values to KNX per object number. SetupValue registers an initial value, optionally with
 * log settings and opt-in dependent notification, before SetValue sets it and reports a
 * ValueSetState. Sent values are announced through RaiseKnxValueSentEvent. The dependent interface
 * takes a filter per object number, offers the same SetValue and accepts sent-value notifications.
 */
using System;
using EChargeIIApp.Tools;
using EChargeIIApp.Values;

namespace EChargeIIApp
{
    public enum NotifyDependentCaller
    {
        Disabled,
        Enabled
    }

    public interface IKnxValueSender
    {
        void SetupValue(uint coNumber, IValue initialValue);
        void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings);
        void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings, NotifyDependentCaller notifyDependentCaller);
        ValueSetState SetValue(uint coNumber, object value);
        event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;
    }

    public interface IKnxValueSenderCoDependent
    {
        void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter);
        ValueSetState SetValue(uint coNumber, object value);
        void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e);
    }
}
