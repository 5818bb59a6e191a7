using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.ProcessingNodeScores;
using Thermo.Magellan.BL.Processing;
namespace LantaRa.Nodes
{
	/// <summary>
	/// Protein score taken from the per-protein log probabilities that the Byonic node stored as
	/// custom data. The cut-off members are fixed values because scoring here is per protein.
	/// </summary>
	public class ByonicScore : ProcessingNodeScoreBase, IProteinScore, IProcessingNodeScore
	{
		#region IProteinScore

		public bool CalculateProteinScore(string proteinSequence, int proteinID,
		IList<PeptideDataForProteinScoring> peptides, out double proteinScore) {

			// Proteins with no stored value score 0. So does every protein when Initialize has not
			// run and the dictionary is still null.
			if (_proteinLogProbs == null || !_proteinLogProbs.TryGetValue(proteinID, out proteinScore))
			{
				proteinScore = 0; // default is zero
			}

			// Protein score is defined as -logProb, and higher score means better
			proteinScore = -proteinScore;

			// Must return true always.
			return true;
		}

		/// <summary>
		/// Not used because IProteinScore
		/// </summary>
		public double ObsoletePeptideCutOffScore {
			get { return 0; }
		}


		/// <summary>
		/// Not used because IProteinScore
		/// </summary>
		public double CutOffScore {
			get { return 0; }
		}


		/// <summary>
		/// Not used because IProteinScore
		/// </summary>
		public double PeptideCutOff {
			get { return 0; }
		}


		/// <summary>
		/// Not used because IProteinScore
		/// </summary>
		public double NeverDelete_CutOffScore {
			get { return 0; }
		}


		/// <summary>
		/// Not used because IProteinScore
		/// </summary>
		public bool ScoreNeedsModifications {
			get { return false; }
		}

		#endregion

		#region IProcessingNodeScore

		public void Initialize(ListDictionary initParameters) {

			// Unboxing casts: a missing key throws NullReferenceException, and a value that is not
			// a boxed int throws InvalidCastException.
			int creatorNodeNumber = (int) initParameters[ProcessingNodeScoreInitValues.CreatorNodeNumber];
			int analysisID = (int) initParameters[ProcessingNodeScoreInitValues.AnalysisID];

			this.ReadFromScratch = false;
			CustomDataService customData = new CustomDataService(this.ReadFromScratch);

			CustomDataField field = customData.GetCustomDataField(creatorNodeNumber, ByonicNode.GuidProteinLogProbCustomDataField,
				analysisID, analysisID, CustomDataTarget.UniqueProtein, CustomDataType.Double);
			_proteinLogProbs = customData.ReadDouble(field);
		}

		public ProcessingNodeScoreInitValues[] InitParameters {
			get {
				// Each slot is indexed by the enum's own numeric value, so both values must be
				// below 3. The slot not set keeps the enum's zero value.
				ProcessingNodeScoreInitValues[] retVal = new ProcessingNodeScoreInitValues[3];
				retVal[(int) ProcessingNodeScoreInitValues.CreatorNodeNumber] = ProcessingNodeScoreInitValues.CreatorNodeNumber;
				retVal[(int) ProcessingNodeScoreInitValues.AnalysisID] = ProcessingNodeScoreInitValues.AnalysisID;

				return retVal;
			}
		}

		#endregion

		Dictionary<int, double> _proteinLogProbs;
	}
}
