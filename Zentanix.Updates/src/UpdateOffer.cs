using System;

namespace Zentanix.Updates;

// What the menu knows about the server.
//
// Nothing here talks to the server; checks report their results through Remember or Withdraw,
// and the menu reads Pending. There is no locking, so all calls belong on one thread.
public sealed class UpdateOffer(Func<long> now)
{
    /// <summary>
    /// In milliseconds, so now must return milliseconds: 24 × 60 × 60 × 1000 = 86,400,000.
    /// </summary>
    const long Day = 24L * 60 * 60 * 1000;

    // last known published offer
    public UpdateItem? Pending { get; private set; }

    // tells the menu that the offer changed
    public event Action? Changed;

    // before this moment no offer is shown again
    private long _noOfferBefore;
    // after a postponement, nothing is shown until a check answers again
    private bool _needsFreshCheck;

    // takes over what a check learned, but only when the server answered
    public void Remember(CheckResult result)
    {
        // A failed check leaves Pending and any postponement untouched, so it never clears an
        // offer.
        if (result.Status is not (CheckStatus.UpToDate or CheckStatus.Available))
            return;
        // Taken as given, also for UpToDate.
        Pending = result.Update;
        // Ends the wait that Postpone started. The 24-hour limit in ToShow still applies.
        _needsFreshCheck = false;
        Changed?.Invoke();
    }

    // drops the offer
    public void Withdraw()
    {
        Pending = null;
        Changed?.Invoke();
    }

    // after a "Remind me in a day": the offer is withheld for 24 hours (Day)
    // and until a fresh check has answered.
    public void Postpone()
    {
        // Changed is not raised here; ToShow simply returns null from now on.
        _noOfferBefore = now() + Day;
        _needsFreshCheck = true;
    }

    // what to show, or nothing while busy, while the window is up,
    // or while a postponement still holds
    public UpdateItem? ToShow(bool busy, bool windowOpen) =>
        busy || windowOpen || _needsFreshCheck || now() < _noOfferBefore
            ? null : Pending;

    // which offer to stand for once the window closes again:
    // a new one if the check found it, the previous one if the server could not be reached
    // or failed, and nothing when it is up to date.
    public UpdateItem? ToShowAfterAsking(CheckResult result) =>
        result.Status == CheckStatus.Available ? result.Update
            : result.Status is CheckStatus.NoConnection or CheckStatus.ServerError ? Pending : null;
}
