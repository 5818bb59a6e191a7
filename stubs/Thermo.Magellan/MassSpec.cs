// Stand-in for Proteome Discoverer 1.4's mass spectrum types (Thermo.Magellan.MassSpec):
// the members the LantaRa nodes read, and a SpectrumFilter that filters by polarity and MS order.
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.MassSpec
{
    /// <summary>
    /// Apart from SpectrumFilter, these types only hold values. SpectrumFilter keeps the spectra
    /// that have a ScanEvent and pass each condition set on it: a condition never set lets every
    /// spectrum through, and NotEqual keeps the spectra that differ from the set value.
    /// </summary>
    public enum MSOrderType { Any = 0, Ms1 = 1, MS1 = Ms1, Ms2 = 2, Ms3 = 3, Ms4 = 4, Ms5 = 5, Ms6 = 6, Ms7 = 7, Ms8 = 8, Ms9 = 9, Ms10 = 10 }

    public enum PolarityType { Positive, Negative }

    public enum EqualityConditionOperator { Equal, NotEqual }

    public class MassCentroid
    {
        public MassCentroid(double position, double intensity)
        {
            Position = position;
            Intensity = intensity;
        }

        public double Position { get; set; }
        public double Intensity { get; set; }
    }

    public class MassValue
    {
        public MassValue(double mass)
        {
            Mass = mass;
        }

        public double Mass { get; private set; }
    }

    public class IsolationWindow
    {
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }
    }

    public class ScanEvent
    {
        public MSOrderType MSOrder { get; set; }
        public PolarityType Polarity { get; set; }
        public string ActivationTypes { get; set; }
        public IsolationWindow IsolationWindow { get; set; } = new IsolationWindow();
    }

    public class SpectrumHeader
    {
        public int SpectrumID { get; set; }
        public int FileID { get; set; }
        public string InstrumentName { get; set; }
        public List<double> RetentionTimes { get; set; } = new List<double>(); // minutes
        public List<int> ScanNumbers { get; set; } = new List<int>();
        public List<int> MasterScanNumbers { get; set; } = new List<int>();
    }

    public class PrecursorInfo
    {
        public int Charge { get; set; }
        public List<MassCentroid> MonoisotopicPeakCentroids { get; set; } = new List<MassCentroid>();
        public List<MassCentroid> MeasuredMonoisotopicPeakCentroids { get; set; } = new List<MassCentroid>();
        public MassValue SinglyChargedMass { get; set; }
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header { get; set; }
        public ScanEvent ScanEvent { get; set; }
        public PrecursorInfo Precursor { get; set; }
        public List<MassCentroid> PeakCentroids { get; set; } = new List<MassCentroid>();
    }

    public class MassSpectrumCollection : List<MassSpectrum>
    {
    }

    public class SpectrumFilter
    {
        private EqualityConditionOperator? _msOrderOperator;
        private MSOrderType _msOrder;
        private EqualityConditionOperator? _polarityOperator;
        private PolarityType _polarity;

        public void SetMSOrderFilter(EqualityConditionOperator conditionOperator, MSOrderType msOrder)
        {
            _msOrderOperator = conditionOperator;
            _msOrder = msOrder;
        }

        public void SetPolarityFilter(EqualityConditionOperator conditionOperator, PolarityType polarity)
        {
            _polarityOperator = conditionOperator;
            _polarity = polarity;
        }

        public MassSpectrumCollection FilterSpectra(MassSpectrumCollection spectra)
        {
            MassSpectrumCollection result = new MassSpectrumCollection();
            result.AddRange(spectra.Where(spectrum => spectrum.ScanEvent != null
                && Passes(_msOrderOperator, spectrum.ScanEvent.MSOrder == _msOrder)
                && Passes(_polarityOperator, spectrum.ScanEvent.Polarity == _polarity)));
            return result;
        }

        private static bool Passes(EqualityConditionOperator? conditionOperator, bool equal)
        {
            return conditionOperator == null || (conditionOperator == EqualityConditionOperator.Equal) == equal;
        }
    }
}
