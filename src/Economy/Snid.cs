namespace Economy
{
	/// <summary>
	/// Social network of a player identity; the server sends and receives it as its number.
	/// </summary>
	public enum Snid
	{
		None = 0,
		Facebook = 1,
		Anonymous = 2,
		WellezoLive = 3
	}
}
