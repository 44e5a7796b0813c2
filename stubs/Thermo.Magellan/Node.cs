// Plain stand-in for the part of the Proteome Discoverer host (Thermo.Magellan) that runs a
// caching spectrum processing node: it fills the node's parameters, hands it the cached spectra
// and the workflow's input files, runs it and collects what it forwards.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public class SpectrumProcessingService
    {
        internal readonly Dictionary<SpectrumDescriptor, MassSpectrum> Cache = new Dictionary<SpectrumDescriptor, MassSpectrum>();

        public MassSpectrum ReadSpectrumFromCache(SpectrumDescriptor descriptor)
        {
            return Cache[descriptor];
        }

        /// <summary>
        /// The host prepares a spectrum here before the node changes it; the stand-in has
        /// nothing to prepare.
        /// </summary>
        public void InitializeSpectrum(object node, MassSpectrum spectrum)
        {
        }
    }

    public class Workflow
    {
        internal readonly List<SpectrumFile> InputFiles = new List<SpectrumFile>();

        public ReadOnlyCollection<SpectrumFile> GetWorkflowInputFiles()
        {
            return InputFiles.AsReadOnly();
        }
    }

    public class CurrentWorkflow
    {
        internal readonly Workflow Workflow = new Workflow();

        public Workflow GetWorkflow()
        {
            return Workflow;
        }
    }

    public class ProcessingServices
    {
        public ProcessingServices()
        {
            SpectrumProcessingService = new SpectrumProcessingService();
            CurrentWorkflow = new CurrentWorkflow();
        }

        public SpectrumProcessingService SpectrumProcessingService { get; private set; }
        public CurrentWorkflow CurrentWorkflow { get; private set; }
    }
}

namespace Thermo.Magellan.BL.Processing
{
    public abstract class CachingSpectrumProcessorNode
    {
        private readonly List<SpectrumDescriptor> cachedDescriptors = new List<SpectrumDescriptor>();
        private readonly List<MassSpectrum> forwarded = new List<MassSpectrum>();

        /// <summary>
        /// As the host does, every parameter field starts from its attribute's DefaultValue.
        /// </summary>
        protected CachingSpectrumProcessorNode()
        {
            ProcessingServices = new ProcessingServices();
            foreach (FieldInfo field in ParameterFields())
            {
                Parameter parameter = (Parameter)Activator.CreateInstance(field.FieldType);
                parameter.SetValueFromText(field.GetCustomAttribute<ParameterAttribute>().DefaultValue);
                field.SetValue(this, parameter);
            }
        }

        private IEnumerable<FieldInfo> ParameterFields()
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => typeof(Parameter).IsAssignableFrom(f.FieldType) && f.GetCustomAttribute<ParameterAttribute>() != null);
        }

        /// <summary>
        /// Gives the parameter with this display name a new value from text.
        /// </summary>
        public void SetParameter(string displayName, string text)
        {
            FieldInfo field = ParameterFields().FirstOrDefault(f => f.GetCustomAttribute<ParameterAttribute>().DisplayName == displayName);
            if (field == null)
                throw new ArgumentException("The node has no parameter \"" + displayName + "\".");
            ((Parameter)field.GetValue(this)).SetValueFromText(text);
        }

        public ProcessingServices ProcessingServices { get; private set; }

        protected IEnumerable<SpectrumDescriptor> CachedSpectrumDescriptors
        {
            get { return cachedDescriptors; }
        }

        /// <summary>
        /// Caches the spectra (descriptors[i] describes spectra[i]), registers the workflow's
        /// input files, runs ProcessSpectra and returns the spectra that the node forwarded.
        /// </summary>
        public IList<MassSpectrum> Run(IList<SpectrumDescriptor> descriptors, IList<MassSpectrum> spectra, IEnumerable<SpectrumFile> inputFiles)
        {
            for (int i = 0; i < descriptors.Count; i++)
            {
                cachedDescriptors.Add(descriptors[i]);
                ProcessingServices.SpectrumProcessingService.Cache.Add(descriptors[i], spectra[i]);
            }
            ProcessingServices.CurrentWorkflow.Workflow.InputFiles.AddRange(inputFiles);
            ProcessSpectra();
            return forwarded;
        }

        protected abstract void ProcessSpectra();

        protected void ForwardSpectrum(MassSpectrum spectrum)
        {
            forwarded.Add(spectrum);
        }

        /// <summary>
        /// Writes the message to standard error.
        /// </summary>
        protected void SendAndLogMessage(string message, bool writeToLog)
        {
            Console.Error.WriteLine(message);
        }
    }
}
