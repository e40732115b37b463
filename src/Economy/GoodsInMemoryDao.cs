using System;
using System.Collections.Generic;
using System.Linq;

namespace Economy {
    /// <summary>
    /// Keyed by Code, so goods with the same code keep only the last one given.
    /// </summary>
    public class GoodsInMemoryDao : GoodsDataAccessObject {

        // Object lock
        private readonly object goodsLock = new System.Object();

        // Member variables
        private Dictionary<string, Good> goods;

        public GoodsInMemoryDao() {
            this.goods = new Dictionary<string, Good>();
        }

        /// <summary>
        /// Replace all goods with new data from a goods definition update
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="goods">List of Good objects</param>
        public bool SetGoods(List<Good> goods) {
            lock (goodsLock) {
                this.goods.Clear();
                foreach (Good good in goods) {
                    this.goods[good.Code] = good;
                }
            }
            return true;
        }

        /// <summary>
        /// Update the catalog with new data from a catalog update
        /// </summary>
        /// <returns>Success or failure</returns>
        /// <param name="goods">List of Good objects</param>
        public bool AddGoods(List<Good> goods) {
            // Merges into the existing goods: same codes are replaced and all others are kept.
            lock (goodsLock) {
                foreach (Good good in goods) {
                    this.goods[good.Code] = good;
                }
            }
            return true;
        }

        /// <summary>
        /// Retrieve the goods as last saved in database
        /// </summary>
        /// <returns>List of Good objects</returns>
        public List<Good> GetGoods() {
            lock (goodsLock) {
                return new List<Good>(this.goods.Values);
            }
        }

        /// <summary>
        /// Delete all data in the database
        /// The Dao will return empty objects if wiped after this call
        /// </summary>
        public void WipeAll() {
            lock (goodsLock) {
                this.goods.Clear();
            }
        }
    }
}
