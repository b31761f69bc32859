using Solrelia.BootFiles;

/// <summary>
/// Interface to communicate with boot configuration
/// </summary>
public interface IUserConfiguration
{
    /// <summary>
    /// Settings are exposed as strings, so readers must parse them.
    /// </summary>
    public string PlayerHeightString { get; }

    public string TransitionClip { get; }

    public string UsingMetricString { get; }

    public string ConfigFileOverride { get; }

    public string DoubleSided { get; }

    /// <summary>
    /// The URL list and its title can be replaced at run time.
    /// </summary>
    public ConfigurationFileURL[] PreDefinedURLs { get; set; }

    public string PreDefinedURLsTitle { get; set; }

    /// <summary>
    /// Called to update the player settings file when a settings property is changed in the UI
    /// </summary>
    /// <param name="pref"></param>
    /// <param name="value"></param>
    void UpdateSettingsProperty(string pref, bool value);

    /// <summary>
    /// Called to update the player settings file when a settings property is changed in the UI
    /// </summary>
    /// <param name="pref"></param>
    /// <param name="value"></param>
    void UpdateSettingsProperty(string pref, int value);

    /// <summary>
    /// Called to update the player settings file when a settings property is changed in the UI
    /// </summary>
    /// <param name="pref"></param>
    /// <param name="value"></param>
    void UpdateSettingsProperty(string pref, float value);
}
