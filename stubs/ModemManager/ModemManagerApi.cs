// Stand-in for the USB modem manager's .NET API: answers from a small state file that a run may edit at any time.
using System;
using System.Collections.Generic;
using System.IO;
using Vodafone.Data;

/// <summary>
/// The manager's API object. The plug-in creates it by reflection and calls <see cref="ReadStates"/>,
/// <see cref="ReadConnectionData"/> and <see cref="Dispose"/>.
/// The state file is read on every call. Its path is the environment variable <c>MODEM_MANAGER_STATE</c>,
/// else <c>ModemManager.state</c> next to this assembly. No file means the manager application is not running.
/// Lines are <c>key=value</c>: <c>state</c> (a <see cref="State"/> name), <c>bearer</c> (a
/// <see cref="ConnectionType"/> name), <c>roaming</c> (true/false), <c>network</c> (the network name).
/// </summary>
public class ModemManagerApi : IDisposable
{
    #region Fields

    private readonly string _statePath;

    #endregion

    #region Constructors

    /// <summary>
    /// Finds the state file path.
    /// </summary>
    public ModemManagerApi()
    {
        _statePath = Environment.GetEnvironmentVariable("MODEM_MANAGER_STATE")
                     ?? Path.Combine(Path.GetDirectoryName(typeof(ModemManagerApi).Assembly.Location), "ModemManager.state");
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Whether the manager runs, and the modem's state.
    /// </summary>
    public States ReadStates()
    {
        Dictionary<string, string> values = ReadStateFile();
        States states = new States();
        states.VmcStarted = values != null;
        states.State = values == null ? State.NotAttached : Parse(values, "state", State.NotAttached);
        return states;
    }

    /// <summary>
    /// The data of the current connection.
    /// </summary>
    public ConnectionData ReadConnectionData()
    {
        Dictionary<string, string> values = ReadStateFile() ?? new Dictionary<string, string>();
        ConnectionData data = new ConnectionData();
        data.ConnectionState = Parse(values, "state", State.NotAttached);
        data.Bearer = Parse(values, "bearer", ConnectionType.UMTS);
        data.Roaming = values.ContainsKey("roaming") && bool.Parse(values["roaming"]);
        data.NetworkString = values.ContainsKey("network") ? values["network"] : "";
        return data;
    }

    /// <summary>
    /// Nothing is held open: the state file is opened and closed on each read.
    /// </summary>
    public void Dispose()
    {
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The state file's <c>key=value</c> lines, or null when there is no file.
    /// </summary>
    private Dictionary<string, string> ReadStateFile()
    {
        if (!File.Exists(_statePath))
        {
            return null;
        }

        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(_statePath))
        {
            int pos = line.IndexOf('=');
            if (pos > 0)
            {
                values[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
            }
        }
        return values;
    }

    /// <summary>
    /// The enum value named under <paramref name="key"/>, or <paramref name="fallback"/> when absent.
    /// </summary>
    private static T Parse<T>(Dictionary<string, string> values, string key, T fallback)
    {
        return values.ContainsKey(key) ? (T)Enum.Parse(typeof(T), values[key], true) : fallback;
    }

    #endregion
}
