using System.Collections.Generic;

namespace Economy {
	/// <summary>
	/// Store of the goods definitions.
	/// </summary>
	public interface GoodsDataAccessObject {
		bool SetGoods(List<Good> goods);
		bool AddGoods(List<Good> goods);
		List<Good> GetGoods();
		void WipeAll();
	}
}
