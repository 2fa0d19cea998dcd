namespace DalbeLix.Core.Models
{
    /// <summary>
    /// One scene slot as LogicSceneCodec packs it: three condition slots and six step slots, none
    /// null.
    /// </summary>
    public sealed class LogicScene
    {
        public bool Enabled { get; set; }
        public byte ConditionCount { get; set; } = 1;
        public byte Logic { get; set; }
        public byte Execution { get; set; }
        public ushort HoldTenths { get; set; }
        public ushort Reserved { get; set; }
        public SceneCondition[] Conditions { get; set; } = new[] { new SceneCondition(), new SceneCondition(), new SceneCondition() };
        public SceneStep[] Steps { get; set; } = new[] { new SceneStep(), new SceneStep(), new SceneStep(), new SceneStep(), new SceneStep(), new SceneStep() };
    }

    public sealed class SceneCondition
    {
        public byte Reserved { get; set; }
        public byte Type { get; set; }
        public byte Channel { get; set; }
        public byte Comparison { get; set; }
        public ushort A { get; set; }
        public ushort B { get; set; }
        public SceneCondition Clone() { return (SceneCondition)MemberwiseClone(); }
    }

    public sealed class SceneStep
    {
        /// <summary>
        /// 0 is a disabled step, 1 runs when the conditions are met and 2 when they are not.
        /// </summary>
        public byte Mode { get; set; }
        /// <summary>
        /// Stored only as Mode: turning a disabled step on gives Mode 1, an enabled one keeps its
        /// Mode, and turning it off gives 0.
        /// </summary>
        public bool Enabled { get { return Mode != 0; } set { Mode = value ? (Mode == 0 ? (byte)1 : Mode) : (byte)0; } }
        public byte Type { get; set; }
        public uint Mask { get; set; }
        public ushort Value { get; set; }
        public ushort AoValue1 { get; set; }
        public ushort AoValue2 { get; set; }
        public byte AoMode { get; set; }
        public byte AoChannel { get; set; }
        public byte FirstChannel { get; set; }
        public byte LastChannel { get; set; }
        public ushort OpenSeconds { get; set; }
        public SceneStep Clone() { return (SceneStep)MemberwiseClone(); }
    }

    public sealed class DeviceClock
    {
        public System.DateTime Time { get; set; }
        public int SunriseHour { get; set; }
        public int SunriseMinute { get; set; }
        public int SunsetHour { get; set; }
        public int SunsetMinute { get; set; }
    }

    public sealed class DeviceLocation
    {
        public double Longitude { get; set; }
        public double Latitude { get; set; }
    }
}
