/*
 * An exception that carries a map from slot number to the component, charge point or external
 * meter, whose configuration failed. The constructors without an inner exception append the map to
 * the message. The one with an inner exception keeps the message as given. Serialization stores
 * the map under the property name and restores it from there.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Linq;

namespace EChargeIIApp.Exceptions
{
    [Serializable()]
    public class ComponentConfigException : Exception
    {
        public enum Component
        {
            ChargePoint,
            ExternalElectricMeter
        }

        public IDictionary<uint, Component> SlotsWithConfigError { get; }

        public ComponentConfigException(string message, IDictionary<uint, Component> slotsWithConfigError) :
            base(SlotDictToString(slotsWithConfigError, message))
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        public ComponentConfigException(string message, IDictionary<uint, Component> slotsWithConfigError, Exception innerException) :
            base(message, innerException)
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        public ComponentConfigException(IDictionary<uint, Component> slotsWithConfigError) :
            base(SlotDictToString(slotsWithConfigError))
        {
            SlotsWithConfigError = slotsWithConfigError;
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ComponentConfigException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            SlotsWithConfigError = (IDictionary<uint, Component>)info.GetValue(nameof(SlotsWithConfigError), typeof(IDictionary<uint, Component>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info?.AddValue(nameof(SlotsWithConfigError), SlotsWithConfigError, typeof(IDictionary<uint, Component>));
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// string.Join over the dictionary prints each KeyValuePair as [key, value]. So {1:
        /// ChargePoint, 3: ExternalElectricMeter} with no message gives "Charge points with invalid
        /// configuration: [1, ChargePoint], [3, ExternalElectricMeter]". A null or empty message
        /// selects that default text, and a null dictionary makes string.Join throw.
        /// </summary>
        private static string SlotDictToString(IDictionary<uint, Component> slotsWithConfigError, string message = null)
        {
            return (string.IsNullOrEmpty(message) ? "Charge points with invalid configuration" : message) + $": {string.Join(", ", slotsWithConfigError)}";
        }
    }
}
