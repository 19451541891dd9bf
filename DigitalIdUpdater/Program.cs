/*
 * Starts the WinForms application. It loads the ini configuration, builds the logger from it, and
 * picks the UI language. It then sets the thread cultures and runs the main form until it closes.
 * If any step throws, the exception is logged when a logger exists, and a localized error box is
 * shown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DigitalId.Common;
using ZENLELIX.Common.Logging;

namespace DigitalIdUpdater
{
    static class Program
    {
        #region Logger
        public static Logger Logger;
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                #region Initialize Logger 
                // Configuration must be loaded first because InitializeLogger reads its Log
                // section.
                ICDConfigurationManager.Init("DigitalIdUpdater.ini");
                InitializeLogger();
                var language = ICDConfigurationManager.GetValueFromSection("DigitalIdUpdater", "Language");

                // Only the exact upper-case values pass, so "fr" or a missing value is logged as
                // an error and falls back to "EN".
                if (language != "EN" && language != "FR")
                {
                    Logger.Error("Invalid Language Set in DigitalIdUpdater section of ICD.ini file. Value set: " + language + ". Valid values are: 'EN' or 'FR' Language defaulting to English now.");
                    language = "EN";
                }

                #endregion

                var culture = language == "EN" ? CultureInfo.GetCultureInfo("en-CA") : CultureInfo.GetCultureInfo("fr-CA");
                Thread.CurrentThread.CurrentCulture = culture;
                // Localization reads CurrentUICulture once in its static constructor. Setting it
                // to fr-CA here, before any localized string is requested, is what selects the
                // French resources.
                Thread.CurrentThread.CurrentUICulture = culture;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Logger.Info("Digital Id Updater application started with Language: " + language + ".");

                // Run blocks until the main form closes, so the termination message is logged only
                // after that.
                Application.Run(new DigitalIdUpdater());

                Logger.Info("Digital Id Updater application terminated.");
            }
            catch (Exception ex)
            {
                // Logger is still null if configuration loading failed before InitializeLogger
                // ran, hence the null-conditional call.
                Logger?.Error("Exception occurred in Main method. Message: " + ex.Message, ex);
                // If the exception came before the culture was set, these strings follow the
                // system UI culture instead.
                MessageBox.Show(Localization.GetString("AppCanNotRun"), Localization.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region initialize logger
        static void InitializeLogger()
        {
            try
            {
                var loggerName = ICDConfigurationManager.GetValueFromSection("Log", "LoggerName");
                var logfolder = ICDConfigurationManager.GetValueFromSection("Log", "LogFolder");
                var logRetentionDays = ICDConfigurationManager.GetValueFromSection("Log", "LogRetentionDays");
                var isDebugEnabled = ICDConfigurationManager.GetValueFromSection("Log", "EnableDebugLogs");

                // A missing or non-numeric value such as "abc" gives 7 days of retention.
                if (!Int32.TryParse(logRetentionDays, out int retentionDays))
                    retentionDays = 7;

                // Only "true" or "false" (any case) parse, so values like "1" or "yes" leave debug
                // logging off.
                if (!Boolean.TryParse(isDebugEnabled, out bool enableDebugLogs))
                    enableDebugLogs = false;
                

                Logger = new Logger(loggerName, logfolder, retentionDays, enableDebugLogs, 10);
            }
            catch (Exception ex)
            {
                // This fallback logger writes to a Logs folder beside the executable with fixed
                // defaults, so a logger always exists after this method.
                var loggerName = "Digital Id Updater";
                var logfolder = Path.Combine(AppContext.BaseDirectory, "Logs");
                var retentionDays = 7;
                var enableDebugLogs = false; 

                //Initialize default logger
                Logger = new Logger(loggerName, logfolder, retentionDays, enableDebugLogs, 10);
                Logger.Error("An exception occurred in InitializeLogger. Ex:" + ex.Message, ex);
            }
        }
        #endregion
    }
}
