namespace DalbeLix.Wpf.Infrastructure
{
    /// <summary>Scene step types as the codec stores them; DoBits (1) opens the DO channels of its mask.</summary>
    public enum SceneStepKind : byte
    {
        DoBits = 1
    }

    /// <summary>Scene condition types; Value (4) takes its value from an AO channel.</summary>
    public enum SceneConditionKind : byte
    {
        Value = 4
    }

    public static class LogicSceneStepType
    {
        public const byte None = 0;
    }
}
