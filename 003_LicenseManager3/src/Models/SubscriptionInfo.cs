/*
 * Holds a subscription's status and optional expiry and derives the text a view shows from them: a
 * badge line, a renew button caption, and whether a renew action exists because a URL or message
 * is set. Status can be changed after creation and the labels follow it, but no change events are
 * raised.
 */
using System;
using LicenseManager3.Logic;

namespace LicenseManager3.Models;

public sealed class SubscriptionInfo
{
    public SubscriptionStatus Status   { get; set; }
    public DateTime?          Expiry   { get; init; }

    /// <summary>
    /// Counts whole days to Expiry against local time, and Days truncates, so 36 hours left gives
    /// 1. A past expiry gives zero or a negative number, and no expiry gives 0.
    /// </summary>
    public int DaysLeft => Expiry.HasValue ? (Expiry.Value - DateTime.Now).Days : 0;

    public string BadgeLabel => Status switch
    {
        SubscriptionStatus.Active=>
            "Subscribed",
        SubscriptionStatus.Trial=>
            $"Trial · {DaysLeft} days left · voices will stop working after {Expiry:MMM d, yyyy}",
        SubscriptionStatus.ExpiringSoon=>              
            $"Subscribed – expires {Expiry:MMM d, yyyy}",
        SubscriptionStatus.Expired=>
            "Your subscription has expired.",
        _ => string.Empty
    };

    public string RenewLabel => Status switch
    {
        SubscriptionStatus.Trial        => "Upgrade now",
        SubscriptionStatus.ExpiringSoon => "Renew now",
        SubscriptionStatus.Expired      => "Renew now",
        _ => string.Empty
    };

    public bool IsIxnotraProlongationAllowed { get; set; } = true;

    public bool HasRenewAction =>
        !string.IsNullOrEmpty(RenewUrl) || !string.IsNullOrEmpty(RenewMessage);

    public string RenewUrl { get; set; } = string.Empty;
    public string RenewMessage { get; set; } = string.Empty;
}
