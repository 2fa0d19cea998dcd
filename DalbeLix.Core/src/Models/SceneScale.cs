/*
 * Maps between an engineering value and a raw register value along a straight line. The line runs
 * from Minimum and Maximum to the raw span of the chosen signal type. When disabled, values pass
 * through as plain 16-bit integers.
 */
using System;

namespace DalbeLix.Core.Models
{
    public sealed class SceneScale
    {
        public bool Enabled { get; set; }
        public AiChannelType Signal { get; set; }
        public double Minimum { get; set; } = 4;
        public double Maximum { get; set; } = 20;
        public string Unit { get; set; } = "mA";
        public SceneScale Clone() { return (SceneScale)MemberwiseClone(); }
        /// <summary>
        /// Does nothing when disabled. Otherwise it rejects an undefined signal, for output any
        /// signal numbered above 2, non-finite bounds, a non-finite span, or a Maximum not above
        /// Minimum.
        /// </summary>
        public void Validate(bool ao)
        {
            if (!Enabled) return;
            if (!Enum.IsDefined(typeof(AiChannelType), Signal) || (ao && (int)Signal > (int)AoChannelType.Current4To20mA) ||
                double.IsNaN(Minimum) || double.IsNaN(Maximum) || double.IsInfinity(Minimum) || double.IsInfinity(Maximum) ||
                double.IsInfinity(Maximum - Minimum) || Maximum <= Minimum) throw new ArgumentException("SceneInvalidScale");
        }
        /// <summary>
        /// Scales linearly and rounds half away from zero, and checked throws OverflowException
        /// outside 0 to 65535. For example, with bounds 4 to 20 and value 12, the result is
        /// RawMinimum + 0.5*(RawMaximum - RawMinimum).
        /// </summary>
        public ushort ToRaw(double value, bool ao)
        {
            Validate(ao);
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("SceneInvalidValue");
            if (!Enabled)
            {
                // When disabled, only whole numbers from 0 to 65535 are accepted.
                if (value < 0 || value > 65535 || value != Math.Truncate(value)) throw new ArgumentException("SceneInvalidValue");
                return (ushort)value;
            }
            if (value < Minimum || value > Maximum) throw new ArgumentException("SceneValueOutsideRange");
            var definition = AiChannelTypeDefinition.Get(Signal);
            return checked((ushort)Math.Round(definition.RawMinimum + (value - Minimum) / (Maximum - Minimum) * unchecked(definition.RawMaximum - definition.RawMinimum), MidpointRounding.AwayFromZero));
        }
        /// <summary>
        /// Inverts ToRaw without rounding or a range check, so raw values outside the signal's raw
        /// span map outside Minimum to Maximum. When enabled, it validates with ao set to false.
        /// </summary>
        public double FromRaw(ushort raw)
        {
            if (!Enabled) return raw;
            Validate(false);
            var definition = AiChannelTypeDefinition.Get(Signal);
            return Minimum + (double)(raw - definition.RawMinimum) / (definition.RawMaximum - definition.RawMinimum) * (Maximum - Minimum);
        }
    }
}
