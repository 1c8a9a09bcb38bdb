/*
 * Declares what a cloud configuration source supplies: endpoint and client identity strings,
 * user-facing URLs, poll and update intervals, update availability details, and single values
 * looked up by key as string, bool or long. Apart from the timeout setter, only
 * UpdateAppFromSncConfig and ParseNpValues are calls that may change state.
 */
namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel.CloudConfig
{
    public interface IConfiguration
    {
       string GetAuthUri();
       string GetVaultUri();
       /// <summary>Server open/send timeout in milliseconds (Registry 'defaultServerTimeout').</summary>
       int GetTimeout();
       /// <summary>
       /// This is the only setter, so the timeout is the one value callers can change directly;
       /// pass it in the same milliseconds GetTimeout reports.
       /// </summary>
       void SetTimeout(int timeout);
       string GetUserAgent();
       string GetClientPlatform();
       string GetClientIdentifier();
       string GetScopeService();
       string GetGrant();
       string GetTenantId();
       double GetUpgradeWarningLevelPercentage();
       string GetUpgradeURL();
       string GetHelpURL();
       string GetRegistrationURL();
       string GetTermsAndConditionsURL();
       string GetServiceURL();
       string GetServiceWebPage();
       string GetAndroidURL();
       string GetiPhoneURL();
       string GetFaqURL();
       string GetForgottenPasswordURL();
       string GetNotRegisteredURL();
       /// <summary>
       /// The interval units differ by member: this one's unit is not given in its name, while the
       /// next three are in minutes, minutes and seconds.
       /// </summary>
       int GetModemPollPeriod();
       int GetPopupWarningIntervalMinutes();
       int GetUpdateCheckPeriodMinutes();
       int GetVaultPollingPeriodSeconds();


       bool UpdateAppFromSncConfig();
       bool UpdateAvailable();
       string GetUpdateVersion();
       string GetUpdateLocation();
       int GetUpdateLevel();
       bool IsLoaded();
       string GetAsString(string key);
       bool GetAsBool(string key);
       long GetAsLong(string key);
       void ParseNpValues(string values);
       long RecentActivity { get; }
       bool AllowOffline { get; }
    }
}
