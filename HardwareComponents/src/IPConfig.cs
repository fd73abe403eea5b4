/*
 * Holds an IP address and port whose equality may skip the port; Equals and GetHashCode agree, so
 * instances can key hashed collections.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace HardwareComponents
{
    public class IPConfig
    {
        public IPAddress Address;
        public int Port;
        public bool IgnorePortOnCompare;

        public override bool Equals(object obj)
        {
            // Requires an exact runtime type match, so a derived instance never equals a base one.
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                IPConfig other = (IPConfig)obj;
                if (IgnorePortOnCompare || other.IgnorePortOnCompare)
                    return Address.Equals(other.Address);
                else
                    return Address.Equals(other.Address) && Port.Equals(other.Port);

            }
        }

        public override int GetHashCode()
        {
            var hashCode = -1704098291;
            // Equals skips the port when either side sets the flag, so only the address is hashed.
            hashCode = hashCode * -1521134295 + EqualityComparer<IPAddress>.Default.GetHashCode(Address);
            return hashCode;
        }

        public override string ToString()
        {
            // The suffix is empty unless the flag is set, which leaves a trailing space.
            return $"{Address}:{Port} {(IgnorePortOnCompare ? "(Port ignored on compare)" : string.Empty)}";
        }
    }
}
