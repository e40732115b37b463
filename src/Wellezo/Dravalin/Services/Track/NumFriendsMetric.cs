/*
 * Which friend count LogNumFriends and CreateNumFriendsTrack report.
 */
namespace Wellezo.Dravalin.Services.Track {
    public enum NumFriendsMetric {
        NumNeighbor,
        NumSnFriends,
        NumFriendsWithApp,
        NumNonFriendNeighbors
    }
}
