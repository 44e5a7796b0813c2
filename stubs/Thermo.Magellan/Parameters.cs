// Plain stand-in for the parameter types of the Proteome Discoverer host (Thermo.Magellan): each
// holds a value that it takes from the text that the host's settings use.
using System;
using System.Globalization;

namespace Thermo.Magellan.BL.Processing
{
    public abstract class Parameter
    {
        /// <summary>
        /// Takes the value from text such as "true", "0.5", "25.0 mmu" or "Standard".
        /// </summary>
        public abstract void SetValueFromText(string text);
    }

    public class BooleanParameter : Parameter
    {
        public bool Value { get; set; }

        public override void SetValueFromText(string text)
        {
            Value = bool.Parse(text.Trim());
        }
    }

    public class DoubleParameter : Parameter
    {
        public double Value { get; set; }

        public override void SetValueFromText(string text)
        {
            Value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    public class IntegerParameter : Parameter
    {
        public int Value { get; set; }

        public override void SetValueFromText(string text)
        {
            Value = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }

    public class SimpleSelectionParameter<T> : Parameter
    {
        public T Value { get; set; }

        public override void SetValueFromText(string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public enum MassToleranceUnit
    {
        mmu,
        Da,
        ppm
    }

    public class MassTolerance
    {
        public MassTolerance(double tolerance, MassToleranceUnit unit)
        {
            Tolerance = tolerance;
            Unit = unit;
        }

        public double Tolerance { get; private set; }
        public MassToleranceUnit Unit { get; private set; }
    }

    public class MassToleranceParameter : Parameter
    {
        public MassTolerance Value { get; set; }

        public override void SetValueFromText(string text)
        {
            string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new FormatException("A mass tolerance is a number and a unit, e.g. \"25.0 mmu\": " + text);
            Value = new MassTolerance(double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture),
                                      (MassToleranceUnit)Enum.Parse(typeof(MassToleranceUnit), parts[1]));
        }
    }
}
