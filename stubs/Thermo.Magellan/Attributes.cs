// Plain stand-in for the attributes of the Proteome Discoverer host (Thermo.Magellan), which can't
// be had here: they only carry what the node writes on its class and fields.
using System;

namespace Thermo.Magellan.BL.Processing
{
    public enum UsageConstraint
    {
        OnlyOncePerWorkflow
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
            Guid = guid;
        }

        public string Guid { get; private set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAppearanceAttribute : Attribute
    {
        public string ImageSmallSource { get; set; }
        public string ImageLargeSource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ConnectionPointDataContractAttribute : Attribute
    {
        public ConnectionPointDataContractAttribute(string name, string dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; private set; }
        public string DataType { get; private set; }
        public string[] DataTypeAttributes { get; set; }
    }

    /// <summary>
    /// Common part of the parameter attributes: the host starts each parameter field from
    /// DefaultValue and finds it by DisplayName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ParameterAttribute : Attribute
    {
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public bool IsAdvanced { get; set; }
        public bool ValueRequired { get; set; }
        public int Position { get; set; }
    }

    public class BooleanParameterAttribute : ParameterAttribute
    {
    }

    public class StringSelectionParameterAttribute : ParameterAttribute
    {
        public string[] SelectionValues { get; set; }
    }

    public class MassToleranceParameterAttribute : ParameterAttribute
    {
        public string Subset { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }

    public class DoubleParameterAttribute : ParameterAttribute
    {
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }

    public class IntegerParameterAttribute : ParameterAttribute
    {
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }
}
