/*
 * Holds one shared director that creates eight feature managers in its constructor and registers
 * each in the FeatureManagers collection inherited from LayerDirectorBase. Static properties reach
 * each manager through GetCurrent, so callers never need a director reference, and the first such
 * access builds the director and every manager at once. The instance properties and the static
 * ones read the same fields, so a manager swapped in through an instance setter is what the
 * matching static property returns afterward.
 */
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
  public class ApplicationDirector : LayerDirectorBase
  {
    /// <summary>
    /// Null until the first GetCurrent call; afterwards it keeps the one instance that every static
    /// property reads.
    /// </summary>
    static ApplicationDirector _current = null;

    ExtensionManager _extensionManager = null;
    /// <summary>
    /// Setting any of these properties only replaces the field; the manager added to
    /// FeatureManagers in the constructor stays in that collection, so a replacement is not
    /// registered there.
    /// </summary>
    public ExtensionManager ExtensionManagerInstance
    {
      get { return _extensionManager; }
      set { _extensionManager = value; }
    }

    CommandLineManager _commandLineManager = null;
    public CommandLineManager CommandLineManagerInstance
    {
      get { return _commandLineManager; }
      set { _commandLineManager = value; }
    }

    CrashReportManager _crashReportManager = null;
    public CrashReportManager CrashReportManagerInstance
    {
      get { return _crashReportManager; }
      set { _crashReportManager = value; }
    }

    PathManager _pathManager = null;
    public PathManager PathManagerInstance
    {
      get { return _pathManager; }
      set { _pathManager = value; }
    }

    AuthManager _authManager = null;
    public AuthManager AuthManagerInstance
    {
      get { return _authManager; }
      set { _authManager = value; }
    }

    private ApplicationUpdateManager _appUpdateManager = null;
    public ApplicationUpdateManager ApplicationUpdateManagerInstance
    {
      get { return _appUpdateManager; }
      set { _appUpdateManager = value; }
    }

    USBModemManager _usbModemManager = null;
    public USBModemManager USBModemManagerInstance
    {
      get { return _usbModemManager; }
      set { _usbModemManager = value; }
    }

    LoginStatusManager _loginStatusManager = null;
    public LoginStatusManager LoginStatusManagerInstance
    {
      get { return _loginStatusManager; }
      set { _loginStatusManager = value; }
    }

    public override string Title
    {
      get { return "ApplicationDirector"; }
    }

    /// <summary>
    /// Each manager is assigned before it is added, so the property and the collection entry refer
    /// to the same object, and the order of entries in FeatureManagers follows the order of the
    /// statements here. Being public, this constructor can build directors other than the one
    /// GetCurrent keeps, and the static properties never see those.
    /// </summary>
    public ApplicationDirector()
    {
      ExtensionManagerInstance = new ExtensionManager();
      FeatureManagers.Add(ExtensionManagerInstance);

      CommandLineManagerInstance = new CommandLineManager();
      FeatureManagers.Add(CommandLineManagerInstance);

      CrashReportManagerInstance = new CrashReportManager();
      FeatureManagers.Add(CrashReportManagerInstance);

      PathManagerInstance = new PathManager();
      FeatureManagers.Add(PathManagerInstance);

      AuthManagerInstance = new AuthManager();
      FeatureManagers.Add(AuthManagerInstance);

      ApplicationUpdateManagerInstance = new ApplicationUpdateManager();
      FeatureManagers.Add(ApplicationUpdateManagerInstance);

      USBModemManagerInstance = new USBModemManager();
      FeatureManagers.Add(USBModemManagerInstance);

      LoginStatusManagerInstance = new LoginStatusManager();
      FeatureManagers.Add(LoginStatusManagerInstance);
    }

    /// <summary>
    /// Creates the director on the first call only; later calls return the stored instance, so
    /// through this path the constructor, and with it every manager constructor, runs once.
    /// </summary>
    public static ApplicationDirector GetCurrent()
    {
      if (null == _current) _current = new ApplicationDirector();
      return (_current);
    }

    /// <summary>
    /// get ExtensionManager
    /// </summary>
    public static ExtensionManager ExtensionManager
    {
      get
      {
        return GetCurrent().ExtensionManagerInstance;
      }
    }

    /// <summary>
    /// Get CmdLineManager which handle command line parameter 
    /// </summary>
    public static CommandLineManager CommandLineManager
    {
      get
      {
        return GetCurrent().CommandLineManagerInstance;
      }
    }


    /// <summary>
    /// get current CrashReportManager
    /// </summary>
    public static CrashReportManager CrashReportManager
    {
      get
      {
        return GetCurrent().CrashReportManagerInstance;
      }
    }

    /// <summary>
    /// get current PathManager
    /// </summary>
    public static PathManager PathManager
    {
      get
      {
        return GetCurrent().PathManagerInstance;
      }
    }

    /// <summary>
    /// get AuthManager 
    /// </summary>
    public static AuthManager AuthManager
    {
      get
      {
        return GetCurrent().AuthManagerInstance;
      }
    }

    /// <summary>
    /// get ApplicationUpdateManager
    /// </summary>
    public static ApplicationUpdateManager AppUpdateManager
    {
      get
      {
        // The static name AppUpdateManager differs from the instance property
        // ApplicationUpdateManagerInstance that it reads.
        return GetCurrent().ApplicationUpdateManagerInstance;
      }
    }

    /// <summary>
    /// get USBModemManager
    /// </summary>
    public static USBModemManager USBModemManager
    {
      get
      {
        return GetCurrent().USBModemManagerInstance;
      }
    }

    /// <summary>
    /// get LoginStatusManager
    /// </summary>
    public static LoginStatusManager LoginStatusManager
    {
      get
      {
        return GetCurrent().LoginStatusManagerInstance;
      }
    }
  }
}
