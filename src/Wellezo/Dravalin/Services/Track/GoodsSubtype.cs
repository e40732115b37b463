/*
 * Subtype sent with GoodsType in goods purchase and use tracking calls.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum GoodsSubtype {
        Perpetual,
        Null
    }
}
