using System.Collections.Generic;

namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// How each group of COs is sent; ReadCommonParameter adds one entry per SendingBehaviorType.
    /// </summary>
    public class SendingBehaviors
    {
        public Dictionary<SendingBehaviorType, SendingBehavior> Type { get; } = new Dictionary<SendingBehaviorType, SendingBehavior>();
    }

    public struct SendingBehavior
    {
        /// <summary>
        /// Seconds between two cyclic sends.
        /// </summary>
        public uint Interval;
        public EtsConfiguration.CoSendingType SendingType;
    }
}
