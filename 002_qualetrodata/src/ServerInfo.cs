/*
 * Gives a read-only summary of server state for display. Each property forwards to an injected
 * service or utility every time it is read, and nothing is cached. The last start date is fetched
 * by blocking on an async helper.
 */
namespace qualetro.data;

public class ServerInfo : IServerInfo
{
    /// <summary>
    /// Each of these is set once, in the constructor, and only read afterwards.
    /// </summary>
    private IHelpers _helpers;
    private IAccountList _accounts;
    private ISpamAssassinSettings _spamAssassinSettings;
    private OpenAISettings _openAISettings;
    private GeminiSettings _geminiSettings;
    private IAutoLockoutSettings _autoLockoutSettings;
    private IAbuseIPDbSettings _abuseIPDbSettings;

    public ServerInfo(
        IHelpers helpers, 
        IAccountList accountList, 
        ISpamAssassinSettings sa,
        OpenAISettings oa,
        GeminiSettings gs,
        IAutoLockoutSettings al,
        IAbuseIPDbSettings abSettings)
    {
        _helpers = helpers;
        _accounts = accountList;
        _spamAssassinSettings = sa;
        _openAISettings = oa;
        _geminiSettings = gs;
        _autoLockoutSettings = al;
        _abuseIPDbSettings = abSettings;
    }

    public string Version
    {
        get
        {
            return qualetro.utils.StringUtils.GetVersionNumber();
        }
    }

    public DateTime LastStartDate
    {
        get
        {
            // .Result blocks the calling thread until the async lookup finishes. Every read of
            // this property starts a new lookup.
            return _helpers.GetLastServerStartDateTimeAsync().Result;
        }
    }

    public int TotalDomainGroups
    {
        get
        {
            return _accounts.GetTotalDomainGroups();
        }
    }

    public int TotalDomains
    {
        get
        {
            return _accounts.GetTotalDomains();
        }
    }

    public int TotalAccounts
    {
        get
        {
            return _accounts.GetTotalAccounts();
        }
    }

    public int TotalLogins
    {
        get
        {
            return _accounts.GetTotalLogins();
        }
    }

    public bool SpamAssassinEnabled
    {
        get
        {
            return _spamAssassinSettings.Enable;
        }
    }

    public bool OpenAIEnabled
    {
        get
        {
            return _openAISettings.Enable;
        }
    }

    public bool GeminiEnabled
    {
        get
        {
            return _geminiSettings.Enable;
        }
    }

    public bool AutoLockoutEnabled
    {
        get
        {
            return _autoLockoutSettings.Enable;
        }
    }

    public bool AbuseIPDbEnabled
    {
        get
        {
            return _abuseIPDbSettings.Enable;
        }
    }

    public string GetUptimeString()
    {
        // DateTime.MinValue is treated as "never started". GetUptimeString reads LastStartDate
        // twice, so the helper is queried twice.
        if (LastStartDate == DateTime.MinValue)
        {
            return "Server has not started yet.";
        }
        // Uses local time. Only the Days, Hours and Minutes parts are shown, so 26 h 5 m 40 s
        // reads "1 days, 2 hours, 5 minutes".
        TimeSpan ts = DateTime.Now - LastStartDate;
        return $"{ts.Days} days, {ts.Hours} hours, {ts.Minutes} minutes";
    }
}
