/*
 * Kind of goods named in goods purchase and use tracking calls.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum GoodsType {
        Consumable,
        Durable
    }
}
