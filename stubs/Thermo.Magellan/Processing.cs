// Stand-in for Proteome Discoverer 1.4's node API (Thermo.Magellan), which is not to be had:
// the attributes, parameters, node base class and sink/source interfaces that the LantaRa nodes
// call, with only the members they call. The host (PD, or the example NodeHost) fills them in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;

namespace Thermo.Magellan.BL.Processing
{
    /// <summary>
    /// Parameter classes turn their values into ValueAsString and back with the invariant culture.
    /// Integer and double parameters read a null or empty string as 0. A mass tolerance reads
    /// "number unit" and takes ppm when no unit is given, and a FastaFileParameter ignores any
    /// value assigned to ValueAsString. A ProcessingNode passes each message to whoever listens on
    /// ProcessingMessageSent, and its DisplayName falls back to the type name when the class has no
    /// ProcessingNodeAttribute. CRC64 works bit by bit, starting from all ones and XOR-ing all ones
    /// into the result at the end.
    /// </summary>
    public enum StandardLicenseTypes { LGPL, WebLicense }

    public enum ParameterPurpose { None, FastaFile, TolerancePPMPurpose, FragmentTolerance, EnzymeName, IonSeriesPurpose, UseDecoyDatabase }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string guid)
        {
            Guid = new Guid(guid);
        }

        public Guid Guid { get; private set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
        public bool Visible { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LegalInformationAttribute : Attribute
    {
        public string LegalNotice { get; set; }
        public StandardLicenseTypes LicenseType { get; set; }
        public string LicenseText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterInfoAttribute : Attribute
    {
        public int Position { get; set; }
        public bool ValueRequired { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public string Subset { get; set; }
        public bool IsAdvanced { get; set; }
        public bool IsConfig { get; set; }
        public bool IsHidden { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public string PurposeDetails { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ScoreInfoAttribute : Attribute
    {
        public ScoreInfoAttribute(string guid)
        {
            Guid = new Guid(guid);
        }

        public Guid Guid { get; private set; }
        public ProcessingNodeScores.ScoreCategoryType Category { get; set; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string FormatString { get; set; }
        public bool Hidden { get; set; }
        public bool IsMainScore { get; set; }
    }

    public class ProcessingNodeScores
    {
        public enum ScoreCategoryType { PeptideScore, ProteinScore }

        public class NativeScore
        {
        }

        public class ProcessingNodeScoreInfo
        {
            public int ScoreID { get; set; }
        }
    }

    #region parameters

    public abstract class ProcessingNodeParameter
    {
        public string Name { get; set; }

        // The value as the parameter editor and a workflow file show it
        public abstract string ValueAsString { get; set; }
    }

    public class StringParameter : ProcessingNodeParameter
    {
        public string Value { get; set; }
        public override string ValueAsString { get { return Value; } set { Value = value ?? ""; } }
    }

    public class FileSelectionParameter : StringParameter
    {
    }

    public class EnzymeParameter : StringParameter
    {
    }

    public class ReadOnlyStringListParameter : StringParameter
    {
        // The parameter's Subset entries, in order
        public List<string> PossibleValues { get; set; } = new List<string>();
    }

    public class BooleanParameter : ProcessingNodeParameter
    {
        public bool Value { get; set; }
        public override string ValueAsString { get { return Value ? "true" : "false"; } set { Value = bool.Parse(value); } }
    }

    public class IntegerParameter : ProcessingNodeParameter
    {
        public int Value { get; set; }
        public override string ValueAsString
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
            set { Value = string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture); }
        }
    }

    public class DoubleParameter : ProcessingNodeParameter
    {
        public double Value { get; set; }
        public override string ValueAsString
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
            set { Value = string.IsNullOrEmpty(value) ? 0 : double.Parse(value, CultureInfo.InvariantCulture); }
        }
    }

    public enum MassToleranceUnit { Da, ppm }

    public class MassTolerance
    {
        public double Tolerance { get; set; }
        public MassToleranceUnit Unit { get; set; }
    }

    public class MassToleranceParameter : ProcessingNodeParameter
    {
        public MassTolerance Value { get; set; } = new MassTolerance();

        // "10 ppm", "0.5 Da"
        public override string ValueAsString
        {
            get { return Value.Tolerance.ToString(CultureInfo.InvariantCulture) + " " + Value.Unit; }
            set
            {
                string[] parts = value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Value = new MassTolerance
                {
                    Tolerance = double.Parse(parts[0], CultureInfo.InvariantCulture),
                    Unit = (MassToleranceUnit)Enum.Parse(typeof(MassToleranceUnit), parts.Length > 1 ? parts[1] : "ppm", true)
                };
            }
        }
    }

    public class FastaFileParameter : ProcessingNodeParameter
    {
        public FastaFile Value { get; set; }
        public override string ValueAsString { get { return Value == null ? "" : Value.VirtualFileName; } set { } }
    }

    #endregion

    #region processing messages

    public class ProcessingMessage
    {
        public ProcessingMessage(ProcessingNode node, string text)
        {
            Node = node;
            Text = text;
        }

        public ProcessingNode Node { get; private set; }
        public string Text { get; private set; }
    }

    public class ProcessingSingleStepProgressMessage : ProcessingMessage
    {
        public ProcessingSingleStepProgressMessage(ProcessingNode node, double progress)
            : base(node, "Step progress: " + progress.ToString("P0", CultureInfo.InvariantCulture))
        {
            Progress = progress;
        }

        public double Progress { get; private set; }
    }

    public class ProcessingTotalProgressMessage : ProcessingMessage
    {
        public ProcessingTotalProgressMessage(ProcessingNode node, double progress)
            : base(node, "Total progress: " + progress.ToString("P0", CultureInfo.InvariantCulture))
        {
            Progress = progress;
        }

        public double Progress { get; private set; }
    }

    #endregion

    public abstract class ProcessingNode
    {
        // The host listens here for the node's messages
        public event Action<ProcessingMessage> ProcessingMessageSent;

        public int WorkflowID { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public int ProcessingNodeID { get; set; }
        public ProcessingServices ProcessingServices { get; set; }

        public string DisplayName
        {
            get
            {
                ProcessingNodeAttribute attribute = (ProcessingNodeAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ProcessingNodeAttribute));
                return attribute == null ? GetType().Name : attribute.DisplayName;
            }
        }

        public abstract void SetParameters(IDictionary<string, ProcessingNodeParameter> parameters);

        public void SendProcessingMessage(string message)
        {
            SendProcessingMessage(new ProcessingMessage(this, message));
        }

        public void SendProcessingMessage(ProcessingMessage message)
        {
            ProcessingMessageSent?.Invoke(message);
        }

        public virtual void FireProcessingFinishedEvent()
        {
        }
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface ISpectrumSink
    {
        void OnSpectraSent(object sender, MassSpectrumCollection spectraSent);
        void OnAllSpectraSent(object sender, EventArgs eventArgs);
    }

    public interface IDisplayInfo
    {
    }

    public interface IPeptideIdentifier
    {
    }

    public interface IFalseDiscoveryRatePeptideItem
    {
        IPeptideIdentifier PeptideIdentifier { get; }
    }

    public interface IPeptideAssignmentsObserver
    {
        void OnProcessingFinished(object sender, EventArgs e);
    }

    public interface IPeptideAssignmentsSink
    {
        void OnPeptideAssignemtsSent(object sender, PeptideAssignmentsCollection assignments, bool isLast);
        void OnDecoyPeptideAssignmentsSent(object sender, PeptideAssignmentsCollection assignments, bool isLast);
        void OnAllPeptidesAssignmentsSent(object sender, EventArgs e);
    }

    public interface IResultValidationSink
    {
        void OnAllPeptidesAssignmentsSent(object sender, EventArgs e);
        void OnProcessingFinished(object sender, EventArgs e);
    }

    public interface IPeptideAssignmentsSource
    {
        void AddPeptideAssignmentsSink(IPeptideAssignmentsSink sink);
    }

    public interface IResultValidationSource
    {
        void SetResultValidationSink(IResultValidationSink sink);
    }
}

namespace Thermo.Magellan.Exceptions
{
    public class MagellanProcessingException : Exception
    {
        public MagellanProcessingException(string message)
            : base(message)
        {
        }
    }
}

namespace Thermo.Magellan.Utilities
{
    public static class ArgumentHelper
    {
        public static void AssertNotNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    // CRC-64 (ECMA-182 polynomial, reflected) of a string's UTF-8 bytes
    public class CRC64
    {
        private const ulong Polynomial = 0xC96C5795D7870F42;

        public ulong Calculate(string text)
        {
            ulong crc = ulong.MaxValue;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ Polynomial : crc >> 1;
                }
            }
            return crc ^ ulong.MaxValue;
        }
    }

    public static class TimeSpanExtensions
    {
        public static string GetDisplayString(this TimeSpan timeSpan)
        {
            return timeSpan.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
        }
    }
}
