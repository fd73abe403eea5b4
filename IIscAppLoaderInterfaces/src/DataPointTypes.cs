namespace IIscAppLoaderInterfaces
{
    /// <summary>
    /// KNX datapoint type, e.g. 9.001 is main 9, sub 1.
    /// </summary>
    public record DataPointType(ushort Main, ushort Sub);

    /// <summary>
    /// KNX weekday as the connector sends it (0 no day, 1 Monday ... 7 Sunday).
    /// </summary>
    public enum DayOfWeek
    {
        NoDay = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
        Sunday = 7
    }

    /// <summary>
    /// A composite KNX value that the host sends in its raw form.
    /// </summary>
    public interface IIscKnxValue
    {
        object GetKnxValue();
    }

    /// <summary>
    /// DPT 10: sent as "HH:MM:SS D", the form the host parses.
    /// </summary>
    public record DptTimeOfDay(byte Hour, byte Minutes, byte Seconds, DayOfWeek Day) : IIscKnxValue
    {
        public object GetKnxValue() => $"{Hour:00}:{Minutes:00}:{Seconds:00} {(int)Day}";
    }

    /// <summary>
    /// DPT 232: sent as the uint 0x00RRGGBB.
    /// </summary>
    public record DptColourRGB(byte Red, byte Green, byte Blue) : IIscKnxValue
    {
        public object GetKnxValue() => (uint)((Red << 16) | (Green << 8) | Blue);
    }

    /// <summary>
    /// DPT 2: bit 1 and bit 0 of one byte.
    /// </summary>
    public record DptControl(bool IsLargeMovement, bool IsEnabled) : IIscKnxValue
    {
        public object GetKnxValue() => (byte)((IsLargeMovement ? 0x02 : 0) | (IsEnabled ? 0x01 : 0));
    }

    /// <summary>
    /// DPT 3: bit 3 and a step code of three bits.
    /// </summary>
    public record DptControlDimmingBlinds(bool IsActionRequired, byte Kind) : IIscKnxValue
    {
        public object GetKnxValue() => (byte)((IsActionRequired ? 0x08 : 0) | (Kind & 0x07));
    }

    /// <summary>
    /// DPT 26: bit 6 and a scene number of six bits.
    /// </summary>
    public record DptSceneInfo(bool IsInactive, byte SceneNumber) : IIscKnxValue
    {
        public object GetKnxValue() => (byte)((IsInactive ? 0x40 : 0) | (SceneNumber & 0x3F));
    }

    /// <summary>
    /// DPT 18: bit 7 (learn) and a scene number of six bits.
    /// </summary>
    public record DptSceneControl(bool IsLearn, byte SceneNumber) : IIscKnxValue
    {
        public object GetKnxValue() => (byte)((IsLearn ? 0x80 : 0) | (SceneNumber & 0x3F));
    }
}
