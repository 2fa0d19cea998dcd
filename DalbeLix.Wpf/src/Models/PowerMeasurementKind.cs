using System; namespace DalbeLix.Wpf.Models{public enum PowerMeasurementKind{Voltage,Current,ActivePower,ReactivePower,ApparentPower,PowerFactor,Energy,Frequency,ReactiveEnergy,ApparentEnergy}}
