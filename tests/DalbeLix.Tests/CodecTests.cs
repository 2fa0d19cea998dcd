using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using DalbeLix.Core.Models;
using DalbeLix.Core.Protocol;
using Xunit;

namespace DalbeLix.Tests
{
    public class CodecTests
    {
        static LogicScene Scene()
        {
            var scene = new LogicScene { Enabled = true, ConditionCount = 2, Logic = 1, Execution = 3, HoldTenths = 25 };
            scene.Conditions[0] = new SceneCondition { Type = 3, Channel = 2, Comparison = 4, A = 100, B = 200 };
            scene.Conditions[1] = new SceneCondition { Type = 6, Comparison = 4, A = 0x081E, B = 0x0C00 };
            scene.Steps[0] = new SceneStep { Mode = 2, Type = 1, Mask = 0x00010105, Value = 15 };
            scene.Steps[1] = new SceneStep { Enabled = true, Type = 5, AoMode = 1, AoChannel = 3, AoValue1 = 7, AoValue2 = 9 };
            return scene;
        }

        [Fact]
        public void LogicSceneRoundTripsAndKeepsStepMode()
        {
            var words = LogicSceneCodec.Encode(Scene());
            Assert.Equal(40, words.Length);
            var back = LogicSceneCodec.Decode(words);
            Assert.Equal(words, LogicSceneCodec.Encode(back));
            Assert.Equal(2, back.Steps[0].Mode);
            Assert.True(back.Steps[0].Enabled && back.Steps[1].Enabled && !back.Steps[2].Enabled);
            Assert.Equal(0x00010105u, back.Steps[0].Mask);
            Assert.Equal((ushort)8200, LogicSceneCodec.Address(25));
        }

        [Fact]
        public void LogicSceneRulesRejectBrokenScenes()
        {
            var noSteps = Scene(); foreach (var s in noSteps.Steps) s.Enabled = false;
            Assert.Equal("SceneNoSteps", Assert.Throws<ArgumentException>(() => LogicSceneCodec.Encode(noSteps)).Message);
            var logic = Scene(); logic.Logic = 2;
            Assert.Equal("SceneLogicCount", Assert.Throws<ArgumentException>(() => LogicSceneCodec.Validate(logic)).Message);
            var aoRange = Scene(); aoRange.Conditions[0].Type = 1; aoRange.Conditions[0].Comparison = 0;
            Assert.Equal("SceneAoRequiresAiRange", Assert.Throws<ArgumentException>(() => LogicSceneCodec.Validate(aoRange)).Message);
            var pattern = Scene(); pattern.Steps[0] = new SceneStep { Mode = 1, Type = 6, FirstChannel = 1, LastChannel = 4, OpenSeconds = 2 }; pattern.Steps[1] = new SceneStep();
            LogicSceneCodec.ValidateForSlot(9, pattern);
            Assert.Equal("ScenePatternFirstTenOnly", Assert.Throws<ArgumentException>(() => LogicSceneCodec.ValidateForSlot(10, pattern)).Message);
            var words = LogicSceneCodec.Encode(Scene()); words[15] = 0x0300;
            Assert.Equal("SceneInvalidStep", Assert.Throws<ArgumentException>(() => LogicSceneCodec.Decode(words)).Message);
        }

        [Fact]
        public void AutomationRulesRoundTripPerModeAndDisabledRulesTakeTheHint()
        {
            var rules = new[]
            {
                new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.Point, Year = 0, Month = -1, Day = -1, Hour = -1, Minute = 30, Second = 0, Action = AutomationAction.Toggle, ActionDurationTenths = 25, DoMask = 0x80000001 },
                new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.Cycle, WeekdayMask = 0x1F, Hour = 6, Minute = 15, CycleCount = 3, OpenSeconds = 10, CloseSeconds = 20, DoMask = 2 },
                new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.TimeRange, WeekdayMask = 0x7F, Hour = 8, Minute = 1, Second = 2, EndHour = 18, EndMinute = 3, EndSecond = 4, Action = AutomationAction.Close, DoMask = 4 },
                new AutomationRule { Enabled = false, TriggerMode = AutomationTriggerMode.Sunset, WeekdayMask = 0x40, Action = AutomationAction.Open, ActionDurationTenths = 7 },
            };
            foreach (var rule in rules)
            {
                var words = AutomationRuleCodec.Encode(rule);
                Assert.Equal(7, words.Length);
                var back = AutomationRuleCodec.Decode(words, rule.TriggerMode);
                Assert.Equal(words, AutomationRuleCodec.Encode(back));
                Assert.Equal(rule.TriggerMode, back.TriggerMode);
                Assert.Equal(rule.Enabled, back.Enabled);
            }
            var point = AutomationRuleCodec.Decode(AutomationRuleCodec.Encode(rules[0]));
            Assert.Equal(new[] { 0, -1, -1, -1, 30 }, new[] { point.Year, point.Month, point.Day, point.Hour, point.Minute });
            // A disabled rule stores mode 0, and fields its mode does not use are left out.
            Assert.Equal(0, AutomationRuleCodec.Encode(rules[3])[0] >> 8);
            var changed = new AutomationRule { Enabled = true, TriggerMode = AutomationTriggerMode.Cycle, WeekdayMask = 0x1F, Hour = 6, Minute = 15, CycleCount = 3, OpenSeconds = 10, CloseSeconds = 20, DoMask = 2, Second = 44, ActionDurationTenths = 99 };
            Assert.Equal(AutomationRuleCodec.Encode(rules[1]), AutomationRuleCodec.Encode(changed));
            Assert.False(AutomationRuleCodec.Decode(new ushort[7]).Enabled);
        }

        [Fact]
        public void AutomationRuleEncodeRejectsInvalidRules()
        {
            Assert.Equal("AutomationNoDoSelected", Assert.Throws<ArgumentException>(() => AutomationRuleCodec.Encode(new AutomationRule { Enabled = true, Year = 2026, Month = 1, Day = 1 })).Message);
            Assert.Equal("AutomationInvalidTime", Assert.Throws<ArgumentException>(() => AutomationRuleCodec.Encode(new AutomationRule { Year = 2026, Month = 2, Day = 30 })).Message);
            Assert.Equal("AutomationInvalidTime", Assert.Throws<ArgumentException>(() => AutomationRuleCodec.Encode(new AutomationRule { TriggerMode = AutomationTriggerMode.Weekly, WeekdayMask = 1, Hour = 24 })).Message);
            Assert.Equal("AutomationInvalidFile", Assert.Throws<ArgumentException>(() => AutomationRuleCodec.Encode(new AutomationRule { TriggerMode = AutomationTriggerMode.TimeRange, WeekdayMask = 1, Action = AutomationAction.Toggle })).Message);
        }

        [Fact]
        public void EventRulesRoundTripAndValidatePerKind()
        {
            var rule = new EventRule { Enabled = true, Mode = 3, Source = 2, Channel = 7, Comparison = 2, ValueA = 10, ValueB = 20, Action = 4, DoMask = 0xF0000001, HoldTenths = 15, Start = new DateTime(2026, 3, 4, 5, 6, 7) };
            var words = EventRuleCodec.Encode(EventRuleKind.Scene, rule);
            Assert.Equal(EventRuleCodec.Width(EventRuleKind.Scene), words.Length);
            var back = EventRuleCodec.Decode(EventRuleKind.Scene, words);
            Assert.Equal(words, EventRuleCodec.Encode(EventRuleKind.Scene, back));
            Assert.Equal(rule.Start, back.Start);
            EventRuleCodec.Validate(EventRuleKind.Input, new EventRule());
            Assert.Equal("EventInvalidParameters", Assert.Throws<ArgumentException>(() => EventRuleCodec.Validate(EventRuleKind.Input, rule)).Message);
            Assert.Equal("EventInvalidTime", Assert.Throws<ArgumentException>(() => EventRuleCodec.Validate(EventRuleKind.Scene, new EventRule { Enabled = true, DoMask = 1, End = DateTime.Today })).Message);
            Assert.Equal(1, EventRuleCodec.Decode(EventRuleKind.Input, new ushort[words.Length]).Mode);
            var addresses = new[] { EventRuleKind.Scene, EventRuleKind.Input }.SelectMany(k => Enumerable.Range(0, EventRuleCodec.Count(k)).Select(i => (int)EventRuleCodec.Address(k, i))).ToArray();
            Assert.True(addresses.Zip(addresses.Skip(1), (a, b) => b - a).All(d => d == words.Length));
        }

        [Fact]
        public void PortConfigurationPacksBaudParityAndStop()
        {
            var raw = PortConfigurationCodec.Encode(new PortConfiguration { BaudRate = 19200, Parity = Parity.Even, StopBits = StopBits.One });
            Assert.Equal(0x0105, raw);
            Assert.Equal(9600, PortConfigurationCodec.Decode(4).BaudRate);
            Assert.Throws<ArgumentOutOfRangeException>(() => PortConfigurationCodec.Encode(new PortConfiguration { BaudRate = 9600, Parity = Parity.Mark, StopBits = StopBits.One }));
            Assert.Throws<FormatException>(() => PortConfigurationCodec.Decode(0x0309));
        }

        static ushort[] Words(string text) => Enumerable.Range(0, text.Length / 2).Select(i => (ushort)(text[2 * i] << 8 | text[2 * i + 1])).ToArray();

        [Fact]
        public void SerialNumbersParseInBothLayouts()
        {
            var current = SnParser.ParseRegisters(Words("A5DD0A1234TEST"));
            Assert.Equal(new[] { 16, 16, 16, 16 }, new[] { current.DoCount, current.DiCount, current.AiCount, current.AoCount });
            Assert.Equal(PowerMeterMode.SinglePhase, SnParser.Parse("AQ16000000TEST").PowerMeterMode);
            Assert.Throws<NotSupportedException>(() => SnParser.Parse("AZ00000000TEST"));
            var legacy = SnParser.ParseLegacyRegisters(Words("LEGACY01").Concat(new ushort[4]).Concat(new ushort[] { 0x0810, 0x0402 }).ToArray());
            Assert.Equal("LEGACY01", legacy.SerialNumber);
            Assert.Equal(new[] { 8, 16, 4, 2 }, new[] { legacy.DoCount, legacy.DiCount, legacy.AiCount, legacy.AoCount });
            Assert.Throws<FormatException>(() => SnParser.ParseLegacyRegisters(Words("LEG CY01").Concat(new ushort[6]).ToArray()));
        }

        [Fact]
        public void DigitalUploadFramesParseFromRtuAndTcp()
        {
            var rtu = new byte[] { 1, 0x01, 1, 0x05, 0, 0 }; ModbusCrc.Append(rtu);
            Assert.True(DigitalUploadProtocol.TryParse(rtu, null, out var snapshot));
            Assert.Equal(DigitalUploadKind.Do, snapshot.Kind);
            Assert.True(snapshot.Values[0] && !snapshot.Values[1] && snapshot.Values[2]);
            rtu[3] = 0x04;
            Assert.False(DigitalUploadProtocol.TryParse(rtu, null, out _));
            var tcp = new byte[] { 0, 1, 0, 0, 0, 4, 9, 0x02, 1, 0x80 };
            Assert.True(DigitalUploadProtocol.TryParseTcp(tcp, out snapshot));
            Assert.Equal(DigitalUploadKind.Di, snapshot.Kind);
            Assert.Equal(9, snapshot.UnitId);
            Assert.True(snapshot.Values[7]);
        }

        [Fact]
        public void JsonUploadsAreFramedAndParsed()
        {
            var buffer = new List<byte>(Encoding.ASCII.GetBytes(" {\"type\":\"HEART\",\"msg\":{\"cmd\":\"getdi\",\"data\":\"01}\"}}{\"type\""));
            Assert.Equal(JsonFrameReadStatus.Complete, JsonUploadProtocol.TryTakeFrame(buffer, out var frame));
            Assert.Equal(JsonFrameReadStatus.Incomplete, JsonUploadProtocol.TryTakeFrame(buffer, out _));
            Assert.False(JsonUploadProtocol.TryParseDigital(frame, 1, out _));
            frame = Encoding.ASCII.GetBytes("{\"type\":\"heart\",\"msg\":{\"cmd\":\"getdi\",\"data\":\"0110\"}}");
            Assert.True(JsonUploadProtocol.TryParseDigital(frame, 3, out var snapshot));
            Assert.Equal(DigitalUploadKind.Di, snapshot.Kind);
            Assert.Equal(new[] { true, false, false, true }, snapshot.Values);
            Assert.Equal(JsonFrameReadStatus.NotJson, JsonUploadProtocol.TryTakeFrame(new List<byte>(Encoding.ASCII.GetBytes("x{}")), out _));
        }

        [Fact]
        public void SceneScaleMapsRangesAndRefusesBadValues()
        {
            var scale = new SceneScale { Enabled = true, Signal = AiChannelType.Current4To20mA, Minimum = 0, Maximum = 100, Unit = "%" };
            var definition = AiChannelTypeDefinition.Get(AiChannelType.Current4To20mA);
            Assert.Equal(definition.RawMinimum, scale.ToRaw(0, false));
            Assert.Equal(50, scale.FromRaw(scale.ToRaw(50, false)), 1);
            Assert.Equal("SceneValueOutsideRange", Assert.Throws<ArgumentException>(() => scale.ToRaw(101, false)).Message);
            Assert.Equal("SceneInvalidValue", Assert.Throws<ArgumentException>(() => new SceneScale().ToRaw(1.5, false)).Message);
            Assert.Equal("SceneInvalidScale", Assert.Throws<ArgumentException>(() => new SceneScale { Enabled = true, Signal = AiChannelType.Voltage0To30V }.Validate(true)).Message);
        }
    }
}
