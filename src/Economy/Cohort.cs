/*
 * A code and name pair that converts to and from a dictionary tagged with the cohort class marker.
 */
using System.Collections.Generic;

namespace Economy
{
	public class Cohort
	{
		private string code;
		private string name;
		/// <summary>
		/// Lets FromDictionary build an instance with an object initializer through the private
		/// setters.
		/// </summary>
		private Cohort ()
		{
		}

		public Cohort (string code, string name)
		{
			this.code = code;
			this.name = name;
		}

		public string Code {
			get {
				return this.code;
			}
			private set {
				this.code = value;
			}
		}

		public string Name {
			get {
				return this.name;
			}
			private set {
				this.name = value;
			}
		}

		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			// Class
			dictionary [SerializingConstants.CLASS] = SerializingConstants.COHORT;

			// Code
			dictionary [SerializingConstants.CODE] = code;

			// Name
			dictionary [SerializingConstants.NAME] = name;

			return dictionary;
		}

		/// <summary>
		/// ToDictionary writes the class marker, but it is not checked here.
		/// </summary>
		public static Cohort FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}

			return new Cohort {
				Name = DictionaryUtils.GetString (dictionary, SerializingConstants.NAME),
				Code = DictionaryUtils.GetString (dictionary, SerializingConstants.CODE)
			};
		}


		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
