/*
 * Holds a disposable object during setup and disposes it when the using block ends, unless Release
 * has handed it to a new owner, which clears the reference so Dispose then does nothing.
 */
using System;

namespace ModbusCommunicationManager
{
    public class ReleaseAble<T> : IDisposable where T : IDisposable
    {
        private object _obj;

        public ReleaseAble(T obj)
        {
            _obj = obj;
        }

        public T Obj => (T)_obj;

        public T Release()
        {
            // Release works once; a second call throws because the reference is already cleared.
            if (_obj == null) throw new NullReferenceException("Obj already released");
            var tmp = (T)_obj;
            _obj = null;
            return tmp;
        }

        #region IDisposable Support

        public void Dispose()
        {
            var t = Obj;
            if (t == null) return;
            t.Dispose();
            _obj = null;
        }

        #endregion
    }
}
