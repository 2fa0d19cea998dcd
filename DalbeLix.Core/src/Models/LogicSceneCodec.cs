/*
 * Converts a logic scene to and from a block of 40 Modbus registers and checks its fields against
 * the scene rules. Encode validates first, lays the scene out as 80 big-endian bytes and packs
 * them into registers. Decode unpacks registers into bytes, rebuilds the conditions and steps,
 * then validates the result, so a decoded scene has passed the same checks as an encoded one.
 * Address maps a slot index to its register base, and ValidateForSlot adds a rule that depends on
 * the slot. Every failure is an ArgumentException whose message is a key such as SceneInvalidStep.
 */
using System;

namespace DalbeLix.Core.Models
{
    public static class LogicSceneCodec
    {
        /// <summary>
        /// Count is the number of scene slots and Width is the register count of one scene, so each
        /// scene is 80 bytes.
        /// </summary>
        public const int Count = 40;
        public const int Width = 40;

        /// <summary>
        /// Slots 0 to 19 start at register 6000 and slots 20 to 39 at 8000, each Width registers
        /// apart. For example, index 3 gives 6000 + 3*40 = 6120 and index 25 gives 8000 + 5*40 =
        /// 8200. It throws for any index outside 0 to Count-1.
        /// </summary>
        public static ushort Address(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            return (ushort)(index < 20 ? 6000 + index * Width : 8000 + (index - 20) * Width);
        }

        /// <summary>
        /// Throws an ArgumentException whose message is the given key when the check is false.
        /// </summary>
        static void Require(bool valid, string key)
        {
            if (!valid) throw new ArgumentException(key);
        }

        /// <summary>
        /// Calls Address only to reject a bad index, then runs Validate. For slots 10 and above, an
        /// enabled scene may not have an enabled step of type 6 or higher.
        /// </summary>
        public static void ValidateForSlot(int index, LogicScene scene)
        {
            Address(index); Validate(scene);
            if (index >= 10 && scene.Enabled) foreach (var step in scene.Steps)
                Require(!step.Enabled || step.Type < 6, "ScenePatternFirstTenOnly");
        }

        /// <summary>
        /// Checks shape first: exactly three conditions and six steps. Content checks then apply
        /// only to the first ConditionCount conditions of an enabled scene and to enabled steps of
        /// an enabled scene.
        /// </summary>
        public static void Validate(LogicScene scene)
        {
            Require(scene != null && scene.Conditions != null && scene.Conditions.Length == 3 && scene.Steps != null && scene.Steps.Length == 6, "SceneInvalidFile");
            // Logic must be 0 to 3 and Execution at most 200.
            Require(scene.Logic <= 3 && scene.Execution <= 200, "SceneInvalidExecution");
            // An enabled scene needs one to three conditions, while a disabled one may have zero.
            Require(scene.ConditionCount <= 3 && (!scene.Enabled || scene.ConditionCount >= 1), "SceneInvalidConditions");
            // Logic 2 needs exactly one condition and Logic 3 exactly two. Logic 0 and 1 accept
            // any count from one to three.
            if (scene.Enabled) Require((scene.Logic != 2 || scene.ConditionCount == 1) && (scene.Logic != 3 || scene.ConditionCount == 2), "SceneLogicCount");
            for (int c = 0; c < 3; c++)
            {
                var condition = scene.Conditions[c];
                // Type and Comparison limits apply to all three conditions, even unused ones,
                // because Encode writes all three.
                Require(condition != null && condition.Type <= 11 && condition.Comparison <= 7, "SceneInvalidConditions");
                // Conditions past ConditionCount, and every condition of a disabled scene, skip
                // the content checks below.
                if (c >= scene.ConditionCount || !scene.Enabled) continue;
                Require(condition.Type != 0, "SceneInvalidConditions");
                // Types 1 to 5, 10 and 11 use a channel: 1 to 40 for type 5 and 1 to 32 otherwise.
                // Types 6 to 9 carry packed values in A and B instead.
                if (condition.Type <= 5 || condition.Type >= 10)
                    Require(condition.Channel >= 1 && condition.Channel <= (condition.Type == 5 ? 40 : 32), "SceneInvalidChannel");
                // Types 1 and 2 allow only comparison 0 or 1.
                if (condition.Type <= 2) Require(condition.Comparison <= 1, "SceneInvalidConditions");
                if (condition.Type == 5) Require(condition.A <= 2, "SceneInvalidConditions");
                // For types 3, 4, 10 and 11, comparisons 4 and 5 treat A and B as bounds, so A
                // must not exceed B. For example, A=100 with B=50 fails.
                if (condition.Type == 3 || condition.Type == 4 || condition.Type >= 10)
                    if (condition.Comparison == 4 || condition.Comparison == 5) Require(condition.A <= condition.B, "SceneInvalidBounds");
                // Type 6 holds two clock values, each with a high byte of 0 to 23 and a low byte
                // of 0 to 59, so 0x0C1E passes.
                if (condition.Type == 6) { CheckClock(condition.A); CheckClock(condition.B); }
                // Type 7 needs A to be a seven-bit mask, with at least one bit of 0x7F set and no
                // higher bit.
                if (condition.Type == 7) Require(condition.A >= 1 && condition.A <= 0x7F, "SceneInvalidWeek");
                // Type 8 holds two dates, each with the month in the high byte and the day in the
                // low byte.
                if (condition.Type == 8) { CheckDate(condition.A); CheckDate(condition.B); }
                // Type 9 packs A as a high byte of 1 to 31 and a low byte of 0 to 23, and B as two
                // bytes each of 0 to 59.
                if (condition.Type == 9)
                    Require(condition.A >> 8 >= 1 && condition.A >> 8 <= 31 && (condition.A & 255) <= 23 && (condition.B >> 8) <= 59 && (condition.B & 255) <= 59, "SceneInvalidTime");
            }
            // Records whether any enabled step of an enabled scene was seen, for the final
            // SceneNoSteps check.
            bool steps = false;
            for (int i = 0; i < 6; i++)
            {
                var step = scene.Steps[i];
                // Only the first step may use types 6 to 8, and steps 1 to 5 stop at type 5.
                Require(step != null && step.Mode <= 2 && step.Type <= 8 && (i == 0 || step.Type <= 5), "SceneInvalidStep");
                if (!step.Enabled || !scene.Enabled) continue;
                steps = true;
                Require(step.Type != 0, "SceneInvalidStep");
                // Types 1 to 3 need at least one bit set in the 32-bit Mask.
                if (step.Type <= 3) Require(step.Mask != 0, "AutomationNoDoSelected");
                if (step.Type == 5)
                {
                    Require(step.AoMode <= 1, "SceneInvalidAoMode");
                    Require(step.AoChannel >= 1 && step.AoChannel <= 32, "SceneInvalidChannel");
                    // AoMode 1 requires the first condition to be type 3 with A strictly below B.
                    if (step.AoMode == 1)
                        Require(scene.Conditions[0].Type == 3 && scene.Conditions[0].A < scene.Conditions[0].B, "SceneAoRequiresAiRange");
                }
                // Types 6 to 8 need FirstChannel 1 to 64 and LastChannel 2 to 64, not below
                // FirstChannel. They also need a nonzero OpenSeconds, and type 8 a nonzero Value.
                if (step.Type >= 6)
                    Require(step.FirstChannel >= 1 && step.FirstChannel <= 64 && step.LastChannel >= 2 && step.LastChannel <= 64 && step.LastChannel >= step.FirstChannel && step.OpenSeconds > 0 && (step.Type != 8 || step.Value > 0), "SceneInvalidStep");
                // When step 0 is enabled with type 6 or higher, any later enabled step fails, so
                // that step must stand alone.
                if (i > 0 && scene.Steps[0].Enabled && scene.Steps[0].Type >= 6) Require(false, "SceneContinuousStep");
            }
            // An enabled scene must have at least one enabled step, while a disabled scene passes
            // with none.
            Require(!scene.Enabled || steps, "SceneNoSteps");
        }
        static void CheckClock(ushort value) { Require(value >> 8 <= 23 && (value & 0xFF) <= 59, "SceneInvalidTime"); }
        /// <summary>
        /// Year 2000 is a leap year, so 0x021D, month 2 day 29, passes.
        /// </summary>
        static void CheckDate(ushort value) { int month = value >> 8, day = value & 255; Require(month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2000, Math.Max(1, Math.Min(12, month))), "SceneInvalidDate"); }

        /// <summary>
        /// The 80 bytes hold the enabled flag at 0 and the condition count at 1. Three 8-byte
        /// conditions fill bytes 2 to 25, Logic sits at 26, Execution at 27 and HoldTenths at 28 to
        /// 29. Six 8-byte steps fill bytes 30 to 77 and Reserved sits at 78 to 79.
        /// </summary>
        public static ushort[] Encode(LogicScene scene)
        {
            Validate(scene);
            var data = new byte[Width * 2];
            data[0] = (byte)(scene.Enabled ? 1 : 0);
            data[1] = scene.ConditionCount;
            for (int c = 0; c < 3; c++)
            {
                var condition = scene.Conditions[c];
                // Condition c starts at byte 2 + 8c and holds reserved, type, channel and
                // comparison, then A and B as big-endian words. For example, condition 2 occupies
                // bytes 18 to 25.
                int offset = 2 + c * 8;
                data[offset] = condition.Reserved;
                data[offset + 1] = condition.Type;
                data[offset + 2] = condition.Channel;
                data[offset + 3] = condition.Comparison;
                Put(data, offset + 4, condition.A);
                Put(data, offset + 6, condition.B);
            }
            data[26] = scene.Logic;
            data[27] = scene.Execution;
            Put(data, 28, scene.HoldTenths);
            for (int i = 0; i < 6; i++)
            {
                var step = scene.Steps[i];
                // Step i starts at byte 30 + 8i, so step 5 ends at byte 77, just before Reserved.
                int offset = 30 + i * 8;
                data[offset] = step.Mode;
                data[offset + 1] = step.Type;
                // Type 5 fills all six payload bytes with analog fields and stores no Value. Every
                // other type keeps step bytes 6 and 7 for Value.
                if (step.Type == 5)
                {
                    Put(data, offset + 2, step.AoValue1);
                    Put(data, offset + 4, step.AoValue2);
                    data[offset + 6] = step.AoMode;
                    data[offset + 7] = step.AoChannel;
                }
                else
                {
                    if (step.Type >= 6)
                    {
                        data[offset + 2] = step.FirstChannel;
                        data[offset + 3] = step.LastChannel;
                        Put(data, offset + 4, step.OpenSeconds);
                    }
                    else
                    {
                        // Mask is written low byte first, unlike the big-endian words. For
                        // example, 0x00000105 gives the bytes 05 01 00 00.
                        for (int b = 0; b < 4; b++) data[offset + 2 + b] = (byte)(step.Mask >> 8 * b);
                    }
                    Put(data, offset + 6, step.Value);
                }
            }
            Put(data, 78, scene.Reserved);
            var registers = new ushort[Width];
            // Each register takes two bytes, high byte first, so register r is (byte 2r << 8) |
            // byte 2r+1.
            for (int r = 0; r < Width; r++) registers[r] = Get(data, r * 2);
            return registers;
        }

        /// <summary>
        /// Reverses Encode, then runs Validate on the result. An enabled byte above 1 or a step
        /// mode above 2 is rejected before the scene is built.
        /// </summary>
        public static LogicScene Decode(ushort[] values)
        {
            Require(values != null && values.Length == Width, "SceneInvalidFile");
            var data = new byte[Width * 2];
            for (int r = 0; r < Width; r++) Put(data, r * 2, values[r]);
            Require(data[0] <= 1, "SceneInvalidFile");
            var scene = new LogicScene
            {
                Enabled = data[0] != 0,
                ConditionCount = data[1],
                Logic = data[26],
                Execution = data[27],
                HoldTenths = Get(data, 28),
                Reserved = Get(data, 78)
            };
            for (int c = 0; c < 3; c++)
            {
                int offset = 2 + c * 8;
                scene.Conditions[c] = new SceneCondition
                {
                    Reserved = data[offset],
                    Type = data[offset + 1],
                    Channel = data[offset + 2],
                    Comparison = data[offset + 3],
                    A = Get(data, offset + 4),
                    B = Get(data, offset + 6)
                };
            }
            for (int i = 0; i < 6; i++)
            {
                int offset = 30 + i * 8;
                Require(data[offset] <= 2, "SceneInvalidStep");
                // Value is read for every step but reset to 0 for type 5, whose bytes 6 and 7 hold
                // AoMode and AoChannel.
                var step = new SceneStep { Mode = data[offset], Type = data[offset + 1], Value = Get(data, offset + 6) };
                if (step.Type == 5)
                {
                    step.AoValue1 = Get(data, offset + 2);
                    step.AoValue2 = Get(data, offset + 4);
                    step.AoMode = data[offset + 6];
                    step.AoChannel = data[offset + 7];
                    step.Value = 0;
                }
                else if (step.Type >= 6)
                {
                    step.FirstChannel = data[offset + 2];
                    step.LastChannel = data[offset + 3];
                    step.OpenSeconds = Get(data, offset + 4);
                }
                else
                {
                    // Rebuilds the low-byte-first Mask that Encode wrote.
                    for (int b = 0; b < 4; b++) step.Mask |= (uint)data[offset + 2 + b] << b * 8;
                }
                scene.Steps[i] = step;
            }
            Validate(scene);
            return scene;
        }

        /// <summary>
        /// Put and Get handle 16-bit values big-endian, high byte first.
        /// </summary>
        static void Put(byte[] data, int i, ushort value) { data[i] = (byte)(value >> 8); data[i + 1] = (byte)value; }
        static ushort Get(byte[] data, int i) { return (ushort)((data[i] << 8) | data[i + 1]); }
    }
}
