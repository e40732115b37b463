/*
 * A currency code with singular and plural display names. It converts to and from a dictionary
 * that, unlike the catalog types, carries no class marker.
 */
using System.Collections.Generic;

namespace Economy
{
	public class Currency
	{
		private string code;
		private string singularName;
		private string pluralName;

		public Currency ()
		{

		}

		public Currency (string code, string singularName, string pluralName)
		{
			this.code = code;
			this.singularName = singularName;
			this.pluralName = pluralName;
		}

		public string Code {
			get {
				return this.code;
			}
			private set {
				this.code = value;
			}
		}

		public string SingularName {
			get {
				return this.singularName;
			}
			private set {
				this.singularName = value;
			}
		}

		public string PluralName {
			get {
				return this.pluralName;
			}
			private set {
				this.pluralName = value;
			}
		}

		public Dictionary<string, object> ToDictionary ()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object> ();

			dictionary [SerializingConstants.CODE] = code;
			dictionary [SerializingConstants.SINGULAR_NAME] = singularName;
			dictionary [SerializingConstants.PLURAL_NAME] = pluralName;

			return dictionary;
		}

		/// <summary>
		/// Builds through the private setters, which this static member can reach. Missing keys are
		/// left to DictionaryUtils.GetString.
		/// </summary>
		public static Currency FromDictionary (Dictionary<string, object> dictionary)
		{
			if (dictionary == null) {
				return null;
			}

			return new Currency {
				Code = DictionaryUtils.GetString (dictionary, SerializingConstants.CODE),
				SingularName = DictionaryUtils.GetString (dictionary, SerializingConstants.SINGULAR_NAME),
				PluralName = DictionaryUtils.GetString (dictionary, SerializingConstants.PLURAL_NAME)
			};
		}

		/// <summary>
		/// True only when the code and both names all compare equal through EqualsUtils.areEqual. A
		/// null argument throws NullReferenceException when its fields are read.
		/// </summary>
		public bool IsExactMatch (Currency otherCurrency)
		{
			return EqualsUtils.areEqual (code, otherCurrency.code) && EqualsUtils.areEqual (PluralName, otherCurrency.PluralName) &&
			EqualsUtils.areEqual (SingularName, otherCurrency.SingularName);
		}

		public override string ToString ()
		{
			return DictionaryUtils.Print (ToDictionary ());
		}
	}
}
