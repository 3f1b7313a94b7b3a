/*
 * Backs the About dialog. It shows version, build and license details and the credits text, holds
 * the email and statistics-upload settings, and offers four license commands. The license info is
 * taken once in the constructor and drives whether each command is enabled. Every command that
 * changes the license sends CloseAboutBoxMessage, so the dialog closes after the change. Email and
 * statistics values are read from and written to Licensing and GeneralSettings on each access,
 * with no local copy.
 */
#region Using Directives

using System;
using System.Windows.Input;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Settings;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using GalaSoft.MvvmLight.Messaging;


#endregion

namespace TeldaVan.Core.DialogModels
{
    public class AboutWindowViewModel : ViewModelBase
    {
		private const string _creditsText = @"
Used Open Source Libraries (usage in SQL Database Studio):
- SQLite (https://www.sqlite.org/)
  - Storage for SQL results
  - Local database functionality
  - SQL Profiler storage
- AvalonDock (https://avalondock.codeplex.com/)
  - Docking windows library
- SharpDevelop components (http://www.icsharpcode.net/)
  - Text editor
  - Tree view
- ExpressProfiler (https://expressprofiler.codeplex.com/)
  - Base library for SQL profiler
- Fluent Ribbon Control Suite (https://fluent.codeplex.com/)
  - Ribbon UI
- RazorEngine (https://github.com/Antaris/RazorEngine)
  - SQL templates
- GMAP.NET (https://greatmaps.codeplex.com/)
  - GIS Map controls
- IronPython (http://ironpython.net/)
  - Expression evaluation
- log4net (https://logging.apache.org/log4net/)
  - logging
- ANTLR (http://www.antlr.org/)
  - SQL parsing
  - Filter parsing
- DbShell (http://dbshell.com/)
  - Backend for database operations
";
        private Licensing.LicenseInfo _info;
        public AboutWindowViewModel(Licensing.LicenseInfo info = null)
		{
			// When no info is passed in, the current license info is fetched. Either way it is
			// kept for the dialog's lifetime, so the CanExecute predicates below test this
			// snapshot and not later license changes.
			_info = info??TeldaVan.Core.Project.Licensing.GetLicenseInfo();
			ActivateTrialCommand = new RelayCommand(p => ActivateTrial(), p => _info.NewTrialEnabled);
			// Freeware is offered only when there is no valid license, no active trial, and the
			// free version is not already in use.
			UseFreewareCommand = new RelayCommand(p => UseFreeware(), p => !_info.LicenseValid && !_info.TrialActive && !_info.UsingFreeVersion);
			EnterKeyCommand = new RelayCommand(p => EnterKey());
			RemoveLicenseCommand = new RelayCommand(p => RemoveLicense(), p => !_info.UsingFreeVersion);
		}

		public ICommand ActivateTrialCommand { get; private set; }
        public ICommand UseFreewareCommand { get; private set; }
        public ICommand EnterKeyCommand { get; private set; }
        public ICommand RemoveLicenseCommand { get; private set; }

        private void RemoveLicense()
        {
            // Nothing is removed unless the user confirms.
            if (!Dialog.Confirm("Really remove currently used license"))
                return;
            Licensing.RemoveLicense();
            Messenger.Default.Send(new CloseAboutBoxMessage());
        }
        private void EnterKey()
        {
            var licenseKey = Dialog.InputBox("Please input license key", null);
            // A null result means the input box was dismissed, and the dialog stays open. A key
            // that EnteredLicense rejects also leaves it open.
            if (licenseKey == null)
                return;
            
            if (Licensing.EnteredLicense(licenseKey))
            {
                Messenger.Default.Send(new CloseAboutBoxMessage());
            }
        }
        private void UseFreeware()
        {
            Licensing.UseFreeware();
            Messenger.Default.Send(new CloseAboutBoxMessage());
        }
        private void ActivateTrial()
        {
            Licensing.ActivateTrial(false, true);
            Messenger.Default.Send(new CloseAboutBoxMessage());
        }

        /// <summary>
        /// Appends " BETA" for beta builds, so a version of 3.1 is shown as "3.1 BETA".
        /// </summary>
        public string Version
		{
			get
			{
				string res = VersionInfo.Version;
				if(VersionInfo.IsBeta)
					res += " BETA";
				return res;
			}
		}

		public string BuiltAt
		{
			get
			{
				return VersionInfo.BuildAt.ToString();
			}
		}

		public string Revision
		{
			get
			{
				return VersionInfo.SVN_REVISION;
			}
		}

		public string License
		{
			get
			{
				return _info.LicenseInfoText;
			}
		}

		public string LicenseError
		{
			get
			{
				return _info.LicenseErrorMessage;
			}
		}

		public string CreditsText
		{
			get
			{
				return _creditsText;
			}
			// The setter discards every value, so the property always returns the fixed credits
			// list.
			set
			{
			}
		}

		public bool EmailRequired
		{
			get
			{
				return Licensing.HasFeature("require_email");
			}
		}

		

        public string Email
        {
            get
            {
                return Licensing.GetEmail();
            }
            set
            {
                Licensing.SetEmail(value);
                // EmailMissing is notified as well because it is read from Licensing and can
                // change with the stored email.
                NotifyChanged(nameof(EmailMissing));
                NotifyChanged(nameof(Email));
            }
        }

		public bool AllowUploadStats
		{
			get
			{
				return GeneralSettings.Default.AllowUploadStats;
			}
			set
			{
				GeneralSettings.Default.AllowUploadStats = value;
				// Settings are saved at once, so each toggle persists without a separate save
				// step.
				GeneralSettings.Default.Save();
			}
		}

		public bool EmailMissing
		{
			get
			{
				return Licensing.EmailMissing;
			}
		}


	}
}
