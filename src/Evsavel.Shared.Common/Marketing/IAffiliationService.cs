/*
 * Defines the marketing event-tracking contract: app launch initialization, login, first login,
 * registration, and deposits with currency and amount, each keyed by user id.
 */
namespace Evsavel.Shared.Common.Marketing
{
    public interface IAffiliationService
    {
        void InitializeAndTrackLaunchAsync();
        void TrackLoginAsync(string userId);
        void TrackFirstLoginAsync(string userId);
        void TrackDepositAsync(string userId, string currency, double amount);
        void TrackRegisterAsync(string userId);
    }
}
