/*
 * Sets up the WPF application process. Before any startup code runs, the constructor makes a temp
 * folder the working directory and the first PATH entry, hands embedded resources to
 * EmbeddedRessourceFiles and hooks assembly resolution. OnStartup then routes Trace output to the
 * console and a desktop log, and checks the CLR version. It goes on to read the KBUS command list
 * and language dictionaries from the temp folder, pick the UI language, and keep the first
 * command-line argument. Static helpers run work on the UI thread and read version and company
 * text from the assembly's attributes.
 */
using System;
using System.IO;
using System.Windows;
using System.Reflection;
using Localization;
using Localization.Dictionary;
using ValteLin.Properties;
using ValteLin.Utils;
using Landezo.DeviceCommunication;
using ValteLin.Types;
using System.Diagnostics;
using System.Globalization;

namespace ValteLin
{
    public partial class App : Application
    {
        #region Statics / Constants

        /// <summary>
        /// Cached once and read by every attribute accessor below, so they describe the assembly
        /// this code is compiled into, not the caller's.
        /// </summary>
        private static readonly Assembly Asm = Assembly.GetExecutingAssembly();

        /// <summary>
        /// The command list and dictionary paths are built by plain concatenation, e.g. TempDir +
        /// "de-DE.xml", so they rely on the trailing separator.
        /// </summary>
        public static string TempDir = Path.GetTempPath() + "ValteLin\\"; //end with backslash!

        #endregion


        public App()
        {
            // The folder must exist before it can become the current directory; CreateDirectory
            // does nothing if it already exists.
            Directory.CreateDirectory(TempDir);
            Directory.SetCurrentDirectory(TempDir);
            // Prepending makes TempDir the first PATH folder searched when native libraries are
            // loaded by name; the change affects only this process and processes it starts.
            Environment.SetEnvironmentVariable("PATH", TempDir + ";" + Environment.GetEnvironmentVariable("PATH"));
            // DevCom.dll is handed over before any other resource.
            EmbeddedRessourceFiles.Load("ValteLin.DLLs.", "ValteLin.DLLs.DevCom.dll");
            foreach (string resourceName in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // The prefix passed is the one the name matched; a resource matching neither
                // prefix is skipped.
                if (resourceName.StartsWith("ValteLin.DLLs.")) EmbeddedRessourceFiles.Load("ValteLin.DLLs.", resourceName);
                if (resourceName.StartsWith("ValteLin.Languages.")) EmbeddedRessourceFiles.Load("ValteLin.Languages.", resourceName);
            }
            // From here on, assemblies the runtime cannot find on its own are looked up through
            // EmbeddedRessourceFiles.AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(EmbeddedRessourceFiles.AssemblyResolve);
        }


        /// <summary>
        /// Rebuilt on each read from the current user's desktop folder; OnStartup opens a trace
        /// listener on it.
        /// </summary>
        public static string LogFile
            => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Log.txt";


        /// <summary>
        /// Set in OnStartup to the first command-line argument; stays null when the app starts
        /// without arguments.
        /// </summary>
        public static string OnStartupFileName { get; set; }


        /// <summary>
        /// Passes when the fourth part of the CLR version is 42000 or more: 4.0.30319.42000 passes,
        /// 4.0.30319.34209 fails. Only the revision is compared, so the major and minor parts play
        /// no role.
        /// </summary>
        public static bool CheckDotNetVersion()
        {
            Version v = Environment.Version;
            Trace.TraceInformation("Running .Net CLR Version: {0}", v);

            if (v.Revision >= 42000)
                return true;

            return false;
        }

        protected override void OnStartup(StartupEventArgs sea)
        {
            // clean up 
            Trace.Listeners.Clear();
            // Clearing first drops the default listener, so trace output goes only to the console
            // and the log file.
            Trace.Listeners.Add(new CustomTextWriterTraceListener(Console.Out));
            Trace.Listeners.Add(new CustomTextWriterTraceListener(LogFile));
            // Each trace line is written to the log at once, so the file stays complete when the
            // unhandled exception handler ends the app.
            Trace.AutoFlush = true;
            if (CheckDotNetVersion() == false)
            {
                new WrongDotNetVersionWindow().ShowDialog();
                // Shutdown ends the app after the dialog closes; the else branch never runs, so no
                // command list or language is loaded.
                Shutdown();
            }
            else
            {
                Trace.WriteLine("Starting ValteLin application. Using KbusFlasher.dll version: " + KbusFlasher.KbfVersion);
                Trace.WriteLine("                           Using Kbus.dll version: " + KbusHidFactory.KbusDllVersion);
                Trace.WriteLine("                           Using IntelHex.dll version: " + IntelHex.IntelHexDllVersion);
                Trace.WriteLine("                           Using GalraTra.dll version: " + LibCrypt.LibCryptDllVersion);

                // Read from TempDir and kept as the shared command list instance.
                KbusCommandList.Set = new KbusCommandList(TempDir + "\\KbusCommands.xml");

                // Runs after the trace listeners exist, so a missing dictionary file is logged.
                SetStartupLanguage();

                // work with "Open with" association on file
                if (sea.Args.Length > 0)
                {
                    Trace.WriteLine("Command Args: " + sea.Args[0]);
                    // Only the first argument is kept; any further arguments are ignored.
                    OnStartupFileName = sea.Args[0];
                }
            }
        }

        /// <summary>
        /// Runs the delegate synchronously on the UI thread and blocks the caller until it
        /// finishes; called on the UI thread itself, Dispatcher.Invoke runs it directly. With no
        /// running Application or a null delegate it returns without doing anything.
        /// </summary>
        public static void GuiInvoke(Delegate method)
        {
            if (System.Windows.Application.Current == null) return;

            if (method != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(method);
            }
        }


        private static void SetStartupLanguage()
        {
            // The provider takes the assembly title as its application name and is set before
            // dictionaries are registered and a culture is chosen.
            TranslationManager.Instance.TranslationProvider = new TranslationProvider
            {
                Application = App.Title
            };

            // supported cultures:
            foreach (string cultureTag in new[] { "de-DE", "en-US" })
                LoadDictionary(cultureTag);

            // The OS culture is used if a dictionary is registered for it, otherwise en-US; a
            // saved choice read below takes its place.
            LanguageContext.Instance.Culture = LanguageDictionary.Null != LanguageDictionary.GetDictionary(CultureInfo.CurrentCulture) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfoByIetfLanguageTag("en-US");

            // Stays null when the settings read fails, so both that case and an empty saved value
            // keep the culture chosen above.
            string cultureTagLoaded = null;
            try
            {
                cultureTagLoaded = Settings.Default.LastSelectedCulture;
            }
            catch (System.Configuration.ConfigurationException exc)
            {
                Trace.TraceError("Cannot get last selected device from Settings: " + exc.Message);
            }
            if (!string.IsNullOrEmpty(cultureTagLoaded))
            {
                try
                {
                    // An unknown or malformed tag throws an ArgumentException, which is logged and
                    // leaves the earlier culture in place.
                    LanguageContext.Instance.Culture = CultureInfo.GetCultureInfoByIetfLanguageTag(cultureTagLoaded);
                }
                catch (ArgumentException exc)
                {
                    Trace.TraceError(exc.Message);
                }
            }

            // The default Language of all FrameworkElements comes from CultureInfo.CurrentCulture,
            // not from the culture chosen above. Metadata can be overridden only once per type, so
            // this method can run only once per process.
            System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(System.Windows.FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            Trace.TraceInformation("Languages completed.");
        }


        public static void LoadDictionary(string cultureTag)
        {
            // For "en-US" the path is TempDir + "en-US.xml".
            var path = string.Format(TempDir + "{0}.xml", cultureTag);
            if (File.Exists(path))
            {
                // GetCultureInfo throws for a tag it does not know, so only valid culture tags may
                // be passed.
                LanguageDictionary.RegisterDictionary(CultureInfo.GetCultureInfo(cultureTag), new XmlLanguageDictionary(path));
            }
            else
            {
                // A missing file is only logged; with no dictionary registered for the OS culture,
                // SetStartupLanguage falls back to en-US.
                Trace.TraceError(string.Format("unable to load dictionary for culture '{0}'", cultureTag));
            }
        }


        #region Assembly Attribute Accessors

        public static string Version
        {
            get
            {
                Version version = Asm.GetName().Version;
                return string.Format("{0}.{1}.{2} (Build {3}) {4}", version.Major, version.Minor, version.Build, version.Revision, Configuration);
            }
        }

        public static string ShortVersion
        {
            get
            {
                Version version = Asm.GetName().Version;
                return string.Format("{0}.{1}.{2} {3}", version.Major, version.Minor, version.Build, Configuration);
            }
        }

        /// <summary>
        /// Attribute.GetCustomAttribute returns null when the attribute is absent, so this accessor
        /// and the ones below throw NullReferenceException if the assembly lacks it.
        /// </summary>
        public static string Copyright =>
            ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyCopyrightAttribute))).Copyright;

        public static string Company =>
            ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyCompanyAttribute))).Company;

        /// <summary>
        /// Keeps the Company text before the first line break, e.g. "Alpha\nBeta" gives "Alpha";
        /// with no "\n", IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string CompanyShort => Company.Substring(0, Company.IndexOf("\n"));

        public static string Title =>
            ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyTitleAttribute))).Title;

        public static string Configuration =>
          ((AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyConfigurationAttribute))).Configuration;

        public static string Product =>
            ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyProductAttribute))).Product;

        #endregion

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Trace.TraceError("Global catched Exception: \n" + e.Exception?.ToString());
            // Marking the exception handled stops WPF's default crash handling; Shutdown(1) then
            // closes the app with exit code 1, so any exception reaching this handler ends the app
            // after it is logged.
            e.Handled = true;
            Application.Current.Shutdown(1);
        }
    }
}
