namespace Economy
{
	/// <summary>
	/// Settings the game gives the economy before it starts (key, player, modes), and the game
	/// config the server sends. Until the server's config arrives, GameConfig is an empty config,
	/// so every switch reads its default.
	/// </summary>
	public class EconomyConfiguration
	{
		private static readonly EconomyConfiguration instance = new EconomyConfiguration();

		private EconomyGameConfigData gameConfig;
		private EconomyPlayer economyPlayer = new EconomyPlayer();

		private EconomyConfiguration()
		{
		}

		public static EconomyConfiguration GetInstance()
		{
			return instance;
		}

		/// <summary>
		/// Developer mode lets the periodic tasks use the short intervals meant for testing.
		/// </summary>
		public bool IsDeveloperMode { get; set; }

		/// <summary>
		/// Turns off reading goods from the server.
		/// </summary>
		public bool DisableGoods { get; set; }

		/// <summary>
		/// The key every server signature and local checksum is an HMAC under.
		/// </summary>
		public string ClientReceiptKey { get; set; }

		public PurchaseProcessingMode PurchaseProcessingMode { get; set; }

		public EconomyPlayer EconomyPlayer
		{
			get { return economyPlayer; }
			set { economyPlayer = value; }
		}

		/// <summary>
		/// Never null: setting null goes back to the empty default config.
		/// </summary>
		public EconomyGameConfigData GameConfig
		{
			get
			{
				if (gameConfig == null)
				{
					gameConfig = new EconomyGameConfigData(null, null);
				}
				return gameConfig;
			}
			set { gameConfig = value; }
		}
	}
}
