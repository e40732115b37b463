namespace Wellezo.Dravalin.Services.Track
{
    public class TrackServiceConstants
    {
        /// <summary>
        /// The keys a count detail call writes its positional text values under.
        /// </summary>
        public static readonly string[] StringNames = { "string1", "string2", "string3", "string4", "string5" };

        /// <summary>
        /// The keys a count detail call writes its positional number values under.
        /// </summary>
        public static readonly string[] NumberNames = { "number1", "number2", "number3", "number4", "number5" };
    }
}
