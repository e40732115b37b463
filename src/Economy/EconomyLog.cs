using System;

namespace Economy
{
	/// <summary>
	/// The economy's log: debug, info, warning and error lines, each with the tag of the class
	/// that writes it. Outside the engine there is no Unity console, so lines go to standard
	/// output (errors to standard error).
	/// </summary>
	public static class EconomyLog
	{
		public static void d(string tag, string msg)
		{
			Console.Out.WriteLine("D/" + tag + ": " + msg);
		}

		public static void i(string tag, string msg)
		{
			Console.Out.WriteLine("I/" + tag + ": " + msg);
		}

		public static void w(string tag, string msg)
		{
			Console.Out.WriteLine("W/" + tag + ": " + msg);
		}

		public static void e(string tag, string msg)
		{
			Console.Error.WriteLine("E/" + tag + ": " + msg);
		}
	}
}
