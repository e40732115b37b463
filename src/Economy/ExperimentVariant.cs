/*
 * A named, numbered variant of an experiment with extra data, held in Experiment's variant list
 * and as its active variant. It serializes to a dictionary of name, number and extra data, with no
 * class marker.
 */
using System.Collections.Generic;

namespace Economy
{
	public class ExperimentVariant
	{
		private string name;
		private int number;
		private Dictionary<string, object> xData;

		/// <summary>
		/// xData is kept by reference, and ToDictionary places that same dictionary in its output.
		/// </summary>
		public ExperimentVariant (string name, int number, Dictionary<string, object> xData)
		{
			this.name = name;
			this.number = number;
			this.xData = xData;
		}

		public string Name {
			get {
				return this.name;
			}
			private set {
				this.name = value;
			}
		}

		public int Number {
			get {
				return this.number;
			}
			private set {
				this.number = value;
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

		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			// Name
			dictionary [SerializingConstants.NAME] = name;

			// Number
			dictionary [SerializingConstants.NUMBER] = number;

			// XData
			dictionary [SerializingConstants.XDATA] = xData;

			return dictionary;
		}

		/// <summary>
		/// Missing or mistyped fields are left to DictionaryUtils; a null dictionary yields null.
		/// </summary>
		public static ExperimentVariant FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}

			return new ExperimentVariant (DictionaryUtils.GetString (dictionary, SerializingConstants.NAME),
				                               DictionaryUtils.GetInt (dictionary, SerializingConstants.NUMBER),
				                               DictionaryUtils.GetDictionary (dictionary, SerializingConstants.XDATA)
			                               );
		}

		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
