/*
 * Enumerates serial versus network connections and scene versus input event rules.
 */
namespace DalbeLix.Core.Models
{
    public enum ConnectionKind
    {
        Serial,
        Network
    }

    public enum EventRuleKind
    {
        Scene = 0,
        Input = 1
    }
}
