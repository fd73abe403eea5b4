using System;
using System.Threading.Tasks;

namespace Schedulers
{
    /// <summary>
    /// Führt die Modbus-Zugriffe einer Komponente nacheinander auf einem Thread aus: zyklische
    /// Aufgaben (Add, AddPrio vor den übrigen) und einmalige Aufgaben (DoOnce).
    /// </summary>
    public interface IScheduler : IDisposable
    {
        /// <summary>
        /// Raster, in dem auf fällige Aufgaben geprüft wird.
        /// </summary>
        TimeSpan Interval { get; set; }

        /// <summary>
        /// Aufgabe, die ab Start alle period wiederholt wird.
        /// </summary>
        void Add(Action action, TimeSpan period);

        /// <summary>
        /// Wie Add; fällige Prio-Aufgaben laufen vor den fälligen übrigen Aufgaben.
        /// </summary>
        void AddPrio(Action action, TimeSpan period);

        /// <summary>
        /// Führt action einmal aus, vor allen zyklischen Aufgaben. Ist der Scheduler gestoppt,
        /// läuft sie sofort im Aufrufer, damit der Task auch dann fertig wird.
        /// </summary>
        Task DoOnce(Action action);

        void Start();
        void Stop();
    }
}
