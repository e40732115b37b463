/*
 * Payment provider for LogPayment and CreatePaymentTrack; values follow member order, starting at
 * zero.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum Provider {
        Android,
        Att,
        FbCredits,
        GameCard,
        GlobalCollect,
        Itunes,
        Offerpal,
        Paymentech,
        PaypalEco,
        Sprint,
        Tmobile
    }
}
