/*
 * Runs a caller-supplied action when disposed, so a using block can trigger cleanup on exit.
 */
using System;

namespace HardwareComponents
{
    internal class DoSomethingOnDispose : IDisposable
    {
        private readonly Action _do;

        public DoSomethingOnDispose(Action doThis)
        {
            _do = doThis;
        }

        public void Dispose()
        {
            _do();
        }
    }
}
