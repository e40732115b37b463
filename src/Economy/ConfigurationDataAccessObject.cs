using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Store of the currency definitions.
	/// </summary>
	public interface ConfigurationDataAccessObject {
		bool SetCurrencies(List<Currency> currencies);
		List<Currency> GetCurrencies();
		void WipeAll();
	}
}
