/*
 * Gathers fixed values used across the application: a default drive letter, folder and volume
 * names, 64- and 32-bit icon library names with an icon index, command-line parameter names, and
 * several file names.
 */
namespace JalvaRia.SyncDrive.Application.TaskModel
{
  /// <summary>
  /// Being const, these values are copied into each caller at compile time, so changing one
  /// requires rebuilding every assembly that uses it.
  /// </summary>
  public class ApplicationConstants
  {
    public const char DEFAULT_DRIVE_LETTER = 'V';
    public const string FOLDER_NAME = "Drive";
    public const string ICON_DLL_64 = "UX.InteractionModel.ShellExt64.dll";
    public const string ICON_DLL_32 = "UX.InteractionModel.ShellExt32.dll";
    public const int ICON_INDEX = 0;
    public const string VOLUME_NAME = "JalvaRia";
    public const string PARAM_NAME_DEVELOPMENT = "development";
    public const string PARAM_NAME_CONFIG_FILE = "config";
    public const string PARAM_NAME_OPCO = "opco";
    public const string CONFIG_FILE_NAME = "config.xml";
    public const string CARRIER_FILE_NAME = "carriers";
    public const string UPDATE_FILE_NAME = "appupdate.xml";
    public const string SIDELOAD_FILE_NAME = "config.sideload";
    public const string TEMP_INSTALL_FILE = "SDAPPUP.exe";
    public const string CrashReport = "CrashReport.txt";
  }
}
