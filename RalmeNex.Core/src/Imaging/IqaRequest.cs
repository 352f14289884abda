/*
 * Requests image quality tests either by a settings mask key alone or by a full configuration,
 * from which the key is copied.
 */
using System;
using RalmeNex.Configuration.Typed;

namespace RalmeNex.Imaging
{
  [Serializable]
  public class IqaRequest : Request
  {
    IQAConfiguration _config;
    string _settingsMaskKey = String.Empty;

    public IqaRequest(string settingsMaskKey)
    {
      // Configuration stays null here; the debug output prints "NULL" for it.
      this._config = null;
      this._settingsMaskKey = settingsMaskKey;
    }

    public IqaRequest(IQAConfiguration config)
    {
      if (config == null)
      {
        throw new ArgumentNullException("config");
      }
      this._config = config;
      this._settingsMaskKey = _config.SettingsMaskKey;
    }

    public IQAConfiguration Configuration
    {
      get { return _config; }
    }

    public string SettingsMaskKey
    {
      get { return _settingsMaskKey; }
    }

    protected override void OnDebugOut()
    {
      _log.DebugFormat("{1} - {0} SettingsMaskKey [{2}] configuration name [{3}]:"
        , this.GetType().Name, Id, this._settingsMaskKey, this._config == null ? "NULL" : this._config.Name);
    }

    /// <summary>
    /// Returns null when config is null or has no test set, so callers can skip the request by
    /// checking the result.
    /// </summary>
    public static IqaRequest HasTests(IQAConfiguration config)
    {
      if (config != null && config.HasAtLeastOneSet)
      {
        return new IqaRequest(config);
      }
      else
        return null;
    }
  }
}
