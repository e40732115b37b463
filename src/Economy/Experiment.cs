/*
 * Describes an experiment by its name, variant count, active variant number and extra data, along
 * with its variant list and active variant. ToDictionary writes all of these and nests each
 * variant's dictionary. FromDictionary builds the experiment with the short constructor and then
 * fills the variant fields directly.
 */
using System;
using System.Collections.Generic;

namespace Economy
{
	/// <summary>
	/// Variants are set by the longer constructor or FromDictionary; the short constructor leaves
	/// them empty.
	/// </summary>
	public class Experiment
	{
		private string name;
		private int variantsCount;
		private int activeVariantNumber;
		private Dictionary<string, object> xData;
		private List<ExperimentVariant> variants;
		private ExperimentVariant activeVariant;

		public Experiment (string name, int variantsCount, int activeVariantNumber, Dictionary<string, object> xData)
		{
			this.name = name;
			this.variantsCount = variantsCount;
			this.activeVariantNumber = activeVariantNumber;
			this.xData = xData;
			this.variants = new List<ExperimentVariant> ();
		}

		/// <summary>
		/// The variants list is stored as given, not copied.
		/// </summary>
		public Experiment (string name, int variantsCount, int activeVariantNumber, Dictionary<string, object> xData, List<ExperimentVariant> variants,
		                   ExperimentVariant activeVariant)
		{
			this.name = name;
			this.variantsCount = variantsCount;
			this.activeVariantNumber = activeVariantNumber;
			this.xData = xData;
			this.variants = variants;
			this.activeVariant = activeVariant;
		}

		public string Name {
			get {
				return this.name;
			}
			private set {
				this.name = value;
			}
		}

		public int VariantsCount {
			get {
				return this.variantsCount;
			}
			private set {
				this.variantsCount = value;
			}
		}

		public int ActiveVariantNumber {
			get {
				return this.activeVariantNumber;
			}
			private set {
				this.activeVariantNumber = value;
			}
		}

		public Dictionary<string, object> XData {
			get {
				return this.xData;
			}
			private set {
				this.xData = value;
			}
		}

		public List<ExperimentVariant> Variants {
			get {
				return this.variants;
			}
			private set {
				this.variants = value;
			}
		}

		public ExperimentVariant ActiveVariant {
			get {
				return this.activeVariant;
			}
			private set {
				this.activeVariant = value;
			}
		}

		/// <summary>
		/// An absent active variant is written as null, and FromDictionary reads it back as null.
		/// </summary>
		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			// Class
			dictionary [SerializingConstants.CLASS] = SerializingConstants.EXPERIMENT;

			// Name
			dictionary [SerializingConstants.NAME] = name;

			// VariantsCount
			dictionary [SerializingConstants.VARIANTS_COUNT] = variantsCount;

			// ActiveVariantNumber
			dictionary [SerializingConstants.ACTIVE_VARIANT_NUMBER] = activeVariantNumber;

			// XData
			dictionary [SerializingConstants.XDATA] = xData;


			// Variants
			List<object> variantsList = new List<object> (variants.Count);
			foreach (ExperimentVariant variant in variants) {
				variantsList.Add (variant.ToDictionary ());
			}
			dictionary [SerializingConstants.VARIANTS] = variantsList;

			// ActiveVariant
			dictionary [SerializingConstants.ACTIVE_VARIANT] = activeVariant != null ? activeVariant.ToDictionary () : null;

			return dictionary;
		}

		public static Experiment FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}


			// The name is read by direct indexing and a cast, so a missing key throws
			// KeyNotFoundException and a non-string value throws InvalidCastException, unlike the
			// other fields, which go through DictionaryUtils.
			Experiment experiment = new Experiment ((string)dictionary [SerializingConstants.NAME],
				                        DictionaryUtils.GetInt (dictionary, SerializingConstants.VARIANTS_COUNT),
				                        DictionaryUtils.GetInt (dictionary, SerializingConstants.ACTIVE_VARIANT_NUMBER),
				                        DictionaryUtils.GetDictionary (dictionary, SerializingConstants.XDATA));
		
			// Variants
			List<object> variantsList = DictionaryUtils.GetList (dictionary, SerializingConstants.VARIANTS);
			List<ExperimentVariant> variants = new List<ExperimentVariant> (0);
			// Entries that are not Dictionary<string, object> are skipped without error.
			foreach (object variant in variantsList) {
				if (variant is Dictionary<string, object>) {
					variants.Add (ExperimentVariant.FromDictionary ((Dictionary<string, object>)variant));
				}
			}
			experiment.variants = variants;

			// ActiveVariant
			ExperimentVariant activeVariant = null;
			// The active variant is rebuilt as its own object, so after a round trip it matches an
			// entry of Variants in content but is not the same instance. activeVariantNumber is
			// not checked against either.
			Dictionary<string, object> variantDictionary = DictionaryUtils.GetDictionary (dictionary, SerializingConstants.ACTIVE_VARIANT);
			if (variantDictionary != null) {
				activeVariant = ExperimentVariant.FromDictionary (variantDictionary);
			}
			experiment.activeVariant = activeVariant;

			return experiment;
		}

		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
