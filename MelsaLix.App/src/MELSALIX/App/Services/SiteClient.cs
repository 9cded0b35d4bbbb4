using System;
using System.Collections.Generic;
using System.Runtime;
using MelsaLix.Core.Account;
using MelsaLix.Core.Subscriptions;
using MelsaLix.Core.Updates;

namespace MelsaLix.App.Services;

/// <summary>The program's sites: the one that answered last is asked first, and pages and clients are made for them.</summary>
public sealed class SiteClient
{
    private readonly ClientIdentity _identity;
    private readonly IReadOnlyList<Uri> _configuredSites;

    public SiteClient(ClientIdentity identity, IReadOnlyList<Uri> sites)
    {
        _identity = identity;
        _configuredSites = sites;
    }

    /// <summary>The site that answered — asked first next time, so a blocked one is not waited out on every call.</summary>
    public Uri? Preferred { get; set; }

    /// <summary>
    /// Falls back to the first configured site; an empty list throws here.
    /// </summary>
    public Uri Home => Preferred ?? _configuredSites[0];

    public AccountApi CreateApi() => new(_identity, _configuredSites, Preferred);

    /// <summary>
    /// The path is resolved against Home; one that starts with "/" replaces Home's whole path.
    /// </summary>
    public string Page(string path) => new Uri(Home, path).AbsoluteUri;

    public SubscriptionClient CreateSubscriptionClient() => new(_identity);

    public UpdateClient CreateUpdateClient() => new(_identity, _configuredSites, Preferred, UpdateKeys.All);

    /// <summary>
    /// When no host answered, the previous preference is kept.
    /// </summary>
    public void Learn(AccountApi api)
    {
        if(api.WorkingHost is { } host)
            Preferred = host;
    }

    /// <summary>
    /// Only absolute http or https addresses; null, relative or other schemes give null.
    /// </summary>
    public static Uri? ParseSite(string? text) =>
        Uri.TryCreate(text, UriKind.Absolute, out Uri? site) && site.Scheme is "https" or "http" ? site : null;
}
