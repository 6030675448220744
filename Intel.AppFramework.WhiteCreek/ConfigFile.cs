using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
namespace Intel.AppFramework.WhiteCreek
{
    /// <summary>
    /// An internal class used to wrap reading from and writing to an application
    /// configuration file (e.g. WebExtensions.exe.config)
    /// </summary>
    class ConfigFile
    {
        /// <summary>
        /// The file path to the application configuration file
        /// </summary>
        private readonly string configFilePath;

        /// <summary>
        /// The opened configuration file
        /// </summary>
        private Configuration configFile;

        /// <summary>
        /// Create an object for reading/writing to an application configuration file.
        /// If the file at the location provided does not exist, it will be created
        /// for you.
        /// </summary>
        /// <param name="configFilePath">Full path (e.g. c:\path\to\my.config)</param>
        public ConfigFile(string configFilePath)
        {
            this.configFilePath = configFilePath;
            try
            {
                // Try and open the file as given
                var CFM = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = this.configFilePath
                };

                configFile = ConfigurationManager.OpenMappedExeConfiguration(CFM, ConfigurationUserLevel.None);
            }
            catch (ConfigurationErrorsException configException)
            {
                // Something went wrong - let's assume it's corrupted and start again.
                Trace.TraceError("Error opening config - probably corrupted, deleting and recreating. Exception Caught: {0}", configException.ToString());
                try
                {
                    // Just delete it and try and reopen with a blank configuration
                    File.Delete(configFilePath);
                    var CFM = new ExeConfigurationFileMap
                    {
                        ExeConfigFilename = this.configFilePath
                    };

                    configFile = ConfigurationManager.OpenMappedExeConfiguration(CFM, ConfigurationUserLevel.None);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Failed to delete or re-create the corrupted configuration file. Exception caught: {0}", ex.ToString());
                    // Failed to delete or open - give up
                    configFile = null;
                    throw;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Failed to open the configuration file - probably corrupted, recreating from scratch. Exception Caught: {0}", ex.ToString());
                // Failed to open - give up
                configFile = null;
                throw;
            }
        }

        /// <summary>
        /// Sets a setting in the configuration file and ensure that it gets saved
        /// </summary>
        /// <param name="settingKey">the name of the setting</param>
        /// <param name="value">The value to be associated with the key</param>
        public void SetSetting(string settingKey, string value)
        {
            if (configFile != null)
            {
                if (!configFile.AppSettings.Settings.AllKeys.Contains(settingKey))
                {
                    // Not defined yet - add it
                    configFile.AppSettings.Settings.Add(settingKey, value);
                }
                else
                {
                    // Already defined - update it
                    configFile.AppSettings.Settings[settingKey].Value = value;
                }

                try
                {
                    SaveConfigurationFile();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error persisting setting {0} to value {1} - Exception Caught {2}", settingKey, value, ex.ToString());
                }
            }
            else
            {
                Trace.TraceWarning("SetSetting called for {0} -> {1}, but the configuration file is inaccessible", settingKey, value);
            }
        }

        /// <summary>
        /// Reads a given setting (key in the configuration file)
        /// </summary>
        /// <param name="settingKey">The key for the setting</param>
        /// <param name="defaultValue">The default value to return if the configuration file can't be accessed or the setting isn't defined</param>
        /// <returns>The value associated with the settingKey or (on error) the value of defaultValue</returns>
        public string GetSetting(string settingKey, string defaultValue)
        {
            string returnValue = defaultValue;
            if (configFile != null)
            {
                try
                {
                    if (!configFile.AppSettings.Settings.AllKeys.Contains(settingKey))
                    {
                        // Its not in the configuration file yet - add it and use the default
                        configFile.AppSettings.Settings.Add(settingKey, defaultValue);
                        try
                        {
                            SaveConfigurationFile();
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error persisting setting {0} to value {1} - Exception Caught {2}", settingKey, defaultValue, ex.ToString());
                        }
                    }

                    returnValue = configFile.AppSettings.Settings[settingKey].Value;
                }
                catch (ConfigurationErrorsException)
                {
                    Trace.TraceError("Exception in configuration file {0} - file is likely corrupted, removing it", this.configFilePath);
                    File.Delete(configFile.FilePath);

                    // Try and re-create the file
                    try
                    {
                        var CFM = new ExeConfigurationFileMap
                        {
                            ExeConfigFilename = this.configFilePath
                        };

                        configFile = ConfigurationManager.OpenMappedExeConfiguration(CFM, ConfigurationUserLevel.None);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex, "Failed to recreate the corrupted configuration file");
                        configFile = null;
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Exception caught reading from config file: {0}", ex.ToString());
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Attempt to save the configuration file to disk
        /// </summary>
        private void SaveConfigurationFile()
        {
            try
            {
                if (configFile != null)
                {
                    configFile.Save();
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to save configuration file. Exception caught {0}", e.ToString());
                throw;
            }
        }
    }
}
