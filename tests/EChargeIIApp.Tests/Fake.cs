using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace EChargeIIApp.Tests
{
    /// <summary>
    /// Records the calls made on an interface; a member named in Returns gives that value (a
    /// Func&lt;object[], object&gt; there answers from the call's arguments), a Task member a completed task.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        public List<(string Name, object[] Args)> Calls { get; } = new List<(string, object[])>();
        public Dictionary<string, object> Returns { get; } = new Dictionary<string, object>();

        public static (T Proxy, Fake<T> Fake) Create()
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            return (proxy, (Fake<T>)(object)proxy);
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            lock (Calls)
            {
                Calls.Add((method.Name, args));
            }
            if (Returns.TryGetValue(method.Name, out var value))
            {
                return value is Func<object[], object> answer ? answer(args) : value;
            }
            if (method.ReturnType == typeof(Task))
            {
                return Task.CompletedTask;
            }
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
