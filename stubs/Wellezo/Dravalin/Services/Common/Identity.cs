// Stand-in for the maker's common identity types (player and network ids, client ids, gender, taxonomy).
namespace Wellezo.Dravalin.Services.Common
{
	/// <summary>
	/// A player id; its text is numeric for ids issued by the service.
	/// </summary>
	public struct Zid
	{
		private readonly string value;

		public Zid(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}

	/// <summary>
	/// A player's user id on a social network.
	/// </summary>
	public struct Snuid
	{
		private readonly string value;

		public Snuid(string value)
		{
			this.value = value;
		}

		public override string ToString()
		{
			return value;
		}
	}

	/// <summary>
	/// Social network id, sent as its number.
	/// </summary>
	public enum Snid
	{
		Anonymous = 0,
		Facebook = 1
	}

	/// <summary>
	/// Client platform id, sent as its number.
	/// </summary>
	public enum ClientId
	{
		Web = 1,
		Ios = 2,
		Android = 3
	}

	public enum Gender
	{
		Unknown,
		Male,
		Female
	}

	/// <summary>
	/// The five levels an analytics event is classed under; unset levels are null.
	/// </summary>
	public class Taxonomy
	{
		public Taxonomy(string kingdom = null, string phylum = null, string @class = null, string family = null, string genus = null)
		{
			Kingdom = kingdom;
			Phylum = phylum;
			Class = @class;
			Family = family;
			Genus = genus;
		}

		public string Kingdom { get; set; }
		public string Phylum { get; set; }
		public string Class { get; set; }
		public string Family { get; set; }
		public string Genus { get; set; }
	}
}
