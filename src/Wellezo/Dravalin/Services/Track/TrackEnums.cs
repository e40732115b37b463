namespace Wellezo.Dravalin.Services.Track
{
    public class TrackEnums
    {
        /// <summary>
        /// The text a track enum is sent as: its name in snake_case. For example, PerfMetric.MemUsage is sent as
        /// "mem_usage".
        /// </summary>
        public static string StringValue(System.Enum value)
        {
            string name = value.ToString();
            var text = new System.Text.StringBuilder();

            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]))
                {
                    text.Append('_');
                }
                text.Append(char.ToLowerInvariant(name[i]));
            }

            return text.ToString();
        }
    }
}
