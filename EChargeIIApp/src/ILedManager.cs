/*
 * Takes LED code changes for the gateway or for a charge point slot and publishes them through
 * LedCodeChanged.
 */
using System;
using ErrorHandler.Events;

namespace EChargeIIApp
{
    public interface ILedManager
    {
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        void LedCodeChangedGateway(int code);
        void LedCodeChangedChargePoint(uint slot, int code);

    }
}
