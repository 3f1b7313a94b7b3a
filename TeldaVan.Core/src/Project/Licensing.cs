/*
 * Decides which product tier is active and which features it grants. It works from values under a
 * per-user registry key, from product definitions embedded in the assembly as XML, and, for keys
 * starting with '#', from a license fetched from a web service and cached to an XML file. The
 * static constructor loads the product definitions once. CurrentInfo and CurrentFeatures are
 * computed lazily and cached until ChangedLicense clears them; the methods that change the
 * license, product or trial values call it. Remote validation runs asynchronously, so feature
 * checks made before it finishes see the cached or free feature set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.Utility;
using log4net.Appender;
using Microsoft.Win32;

namespace TeldaVan.Core.Project
{
	public static class Licensing
	{
		public class LicenseInfo
		{
			public string Product;
			public bool TrialActive;
			public bool NewTrialEnabled;
			public string LicenseErrorMessage;
			public bool StartBoxRequired;
			public string LicenseInfoText;
			public bool LicenseValid;
			public bool UsingFreeVersion;
			public string Email;

			/// <summary>
			/// True only when no trial was ever recorded, the stored product is not PRO, and the
			/// current features include auto_activate_trial. AfterStartCheck uses it to start a
			/// trial without asking.
			/// </summary>
			public bool ActivateTrialNow
			{
				get { return NewTrialEnabled && Licensing.HasFeature("auto_activate_trial"); }
			}

			public string ProductTitle {
				get
				{
					if (Product == "FREE")
						return "EXPRESS";
					return Product;
				}
			}
		}

		public class ProductInfo
		{
			public string Name;
			public Dictionary<string, string> Features = new Dictionary<string,string>();
		}

		/// <summary>
		/// Filled by LoadProperties in ValidateRemoteLicense, either from the server response or
		/// from the cached remote-license file.
		/// </summary>
		public class RemoteLicense
		{
			[XmlElem]
			public string Product { get; set; }
			[XmlCollection(typeof(string))]
			public List<string> Features { get; set; }
			[XmlCollection(typeof(string))]
			public List<string> Packages { get; set; }
			[XmlElem]
			public bool ProFeatures { get; set; }
			[XmlAttrib]
			public bool IsValid { get; set; }

			/// <summary>
			/// Runs AddPackages on the thread pool so package setup does not block the caller. No
			/// caller in this class awaits the returned task.
			/// </summary>
			public Task StartAddPackagesTask()
			{
				return Task.Run((Action)AddPackages);
			}

			/// <summary>
			/// A missing package list simply means there is nothing to add.
			/// </summary>
			public void AddPackages()
			{
				if (Packages == null)
					return;
				foreach (var package in Packages) {
					PackageManager.Instance.AddPackageIfNotExists(package);
				}
			}
		}

		public static string RemoteLicenseFile {
			get
			{
				return Path.Combine(Directories.AppDataDirectory, "remote-license.xml");
			}
		}

		/// <summary>
		/// The remote license currently in effect, loaded from the cache file or from a valid
		/// server response. While it is null, a remote key resolves to FREE.
		/// </summary>
		private static RemoteLicense _remoteLicense;
		/// <summary>
		/// Maps product name to its definition and is filled by the static constructor.
		/// CurrentFeatures indexes "FREE" and "PRO" directly when the current product has no entry.
		/// </summary>
		public static Dictionary<string, ProductInfo> ProductByName = new Dictionary<string, ProductInfo>();

		/// <summary>
		/// If the current product has a definition, that product's own dictionary is returned, not
		/// a copy. Otherwise FREE features are copied in, then every remote feature name is set to
		/// "1", and with ProFeatures the PRO values are laid over the top, so a PRO value wins over
		/// a remote entry of the same name.
		/// </summary>
		public static Dictionary<string, string> CurrentFeatures
		{
			get
			{
				if (_currentFeatures == null)
				{
					if (ProductByName.ContainsKey(CurrentInfo.Product))
					{
						_currentFeatures = ProductByName[CurrentInfo.Product].Features;
					}
					else
					{
						_currentFeatures = new Dictionary<string, string>();
						foreach (var v in ProductByName["FREE"].Features)
						{
							_currentFeatures[v.Key] = v.Value;
						}
						if (_remoteLicense != null)
						{
							foreach (var f in _remoteLicense.Features)
							{
								_currentFeatures[f] = "1";
							}
							if (_remoteLicense.ProFeatures)
							{
								foreach (var v in ProductByName["PRO"].Features)
								{
									_currentFeatures[v.Key] = v.Value;
								}
							}
						}
					}
				}
				return _currentFeatures;
			}
		}
		/// <summary>
		/// Cached GetLicenseInfo result; it is rebuilt on first access after ChangedLicense.
		/// </summary>
		public static LicenseInfo CurrentInfo
		{
			get
			{
				if (_currentInfo == null)
					_currentInfo = GetLicenseInfo();
				return _currentInfo;
			}
		}

		public const string MissingFeatureText = "Feature not supported in SDS FREE";

		/// <summary>
		/// Dropping both caches makes the next feature or info lookup recompute from the registry;
		/// the window title is refreshed because it shows the product.
		/// </summary>
		private static void ChangedLicense()
		{
			_currentFeatures = null;
			_currentInfo = null;
			MainWindowModel.Instance.NotifyChanged("WindowTitle");
		}

		private static void ProcessProductFile(string file)
		{
			using (var stream = typeof(Licensing).Assembly.GetManifestResourceStream(String.Format("TeldaVan.Core.Data.{0}.xml", file)))
			{
				XmlDocument doc = new XmlDocument();	
				doc.Load(stream);
				foreach (XmlElement productElem in doc.SelectNodes("/Products/Product"))
				{
					string name = productElem.GetAttribute("name");
					if (!ProductByName.ContainsKey(name))
					{
						ProductByName[name] = new ProductInfo()
											{
												Name = name
											};
					}
					ProductInfo product = ProductByName[name];
					foreach (XmlElement featElem in productElem.SelectNodes("Feature"))
					{
						if (String.IsNullOrEmpty(featElem.InnerText))
						{
							product.Features[featElem.GetAttribute("name")] = "1";
						}
						else
						{
							product.Features[featElem.GetAttribute("name")] = featElem.InnerText;
						}
					}
					
					ProductByName[name] = product;
				}
			}
		}

		/// <summary>
		/// Products loads first so that ProductsOverride can add or overwrite features of the same
		/// products.
		/// </summary>
		static Licensing()
		{
			ProcessProductFile("Products");
			ProcessProductFile("ProductsOverride");
		}

		private static void DeleteRemoteLicense()
		{
			if (File.Exists(RemoteLicenseFile))
				File.Delete(RemoteLicenseFile);
		}

		/// <summary>
		/// Any exception while reading or evaluating the stored values, such as an unparsable trial
		/// date, yields a FREE result that requires the start box.
		/// </summary>
		public static LicenseInfo GetLicenseInfo()
		{
			try {
				return DoGetLicenseInfo();
			}
			catch(Exception ex) {
				return new LicenseInfo()
					       {
						       Product = "FREE",
						       StartBoxRequired = true
					       };
			}
		}

		public static string LicenseKey
		{
			get
			{
				return Registry.GetValue(Key, LicenseValue, null) as string;
			}
		}

		/// <summary>
		/// A remote key takes the remote license's product, or FREE if none is loaded yet.
		/// Otherwise a valid local key or an unexpired trial gives PRO, else FREE. The stored
		/// product value is the user's last choice and is compared with this outcome to detect an
		/// expired trial.
		/// </summary>
		private static LicenseInfo DoGetLicenseInfo()
		{
			string product = Registry.GetValue(Key, ProductValue, null) as string;
			string license = Registry.GetValue(Key, LicenseValue, null) as string;
			string trialTo = Registry.GetValue(Key, TrialToValue, null) as string;
			string email = Registry.GetValue(Key, EmailValue, null) as string;
			bool validLicense = false;
			string licenseError = null;
			DateTime? dtTrialTo = null;
			if (trialTo != null)
			{
				// ActivateTrial writes this value in the sortable "s" format, so it is parsed the
				// same way with the invariant culture.
				dtTrialTo = DateTime.ParseExact(trialTo, "s", CultureInfo.InvariantCulture);
			}
			bool isRemote = false;
			if (license != null)
			{
				isRemote = IsRemoteLicense(license);
				if (isRemote)
				{
					// Validation starts only when no remote license is loaded. A remote key counts
					// as valid whatever the server later answers.
					if (_remoteLicense == null)
						ValidateRemoteLicense(license);
					validLicense = true;
				}
				else
				{
					validLicense = CheckLicense(license, out licenseError);
				}
			}
			// A new trial is allowed only if no trial end was ever stored and the user has not
			// chosen PRO.
			LicenseInfo info = new LicenseInfo()
			                   {
			                   	NewTrialEnabled = !dtTrialTo.HasValue && product != "PRO",
								TrialActive = dtTrialTo.HasValue ? (DateTime.Now <= dtTrialTo) : false,
			                   	LicenseErrorMessage = licenseError,
			                   	LicenseValid = validLicense,
			                   	Email = email
			                   };
			if (isRemote)
			{
				if (_remoteLicense != null)
				{
					info.Product = _remoteLicense.Product;
				}
				else
				{
					info.Product = "FREE";
				}
			}
			else
			if (info.LicenseValid ||	info.TrialActive)
				info.Product = "PRO";
			else	
				info.Product = "FREE";

			// Example: the stored product is PRO, the trial end is past and no key is stored.
			// TrialActive is false and Product is FREE, so the expired message is set. A failing
			// local key keeps its own message instead.
			if (!isRemote && dtTrialTo.HasValue && info.LicenseErrorMessage == null && product == "PRO" && info.Product == "FREE")
			{
				info.LicenseErrorMessage = "Trial period expired";	
			}
			// Choosing FREE explicitly, as UseFreeware does, suppresses the start box. Having no
			// choice yet, or a PRO choice that resolved to FREE, requires it.
			info.StartBoxRequired = !isRemote && info.Product != "PRO" && (product == null || (product == "PRO" && info.Product == "FREE"));
			
			info.LicenseInfoText = info.Product;
			if (info.Product == "PRO" && !info.LicenseValid && info.TrialActive)
			{
				// Days truncates. A trial activated at 10:00 ends at midnight 31 days later, which
				// is 30 days 14 hours away, so this shows 30 days.
				info.LicenseInfoText = "TRIAL, expires in " + (dtTrialTo.Value - DateTime.Now).Days + " days";
			}
			// True only when the user deliberately picked FREE, as opposed to falling back to it.
			info.UsingFreeVersion = product == "FREE" && info.Product == "FREE";
			return info;
		}

		/// <summary>
		/// Both indexes count from the right end, so position 0 is the least significant binary
		/// digit. The string has no leading zeros, so its length depends on the number.
		/// </summary>
		private static void Swap(StringBuilder sb, int i, int j)
		{
			i = sb.Length - i - 1;
			j = sb.Length - j - 1;
			char c = sb[i];
			sb[i] = sb[j];
			sb[j] = c;
		}
		
		/// <summary>
		/// Converts the number to a binary string, lets AppInfo.SwapBits choose which position
		/// pairs to exchange, then parses the string back.
		/// </summary>
		private static Int64 SwapBits(Int64 num)
		{
			StringBuilder sb = new StringBuilder(Convert.ToString(num, 2));
			AppInfo.SwapBits((a,b) => Swap(sb, a, b));
			return Convert.ToInt64(sb.ToString(), 2);
		}

		/// <summary>
		/// After the bit permutation, the number must have exactly ten decimal digits. Its
		/// remainder by a fixed modulus is treated as a month count that must not lie after the
		/// current month count or more than 12 before it. Any exception, from parsing, overflow or
		/// swapping, reports an invalid license.
		/// </summary>
		public static bool CheckLicense(string license, out string message)
		{
			try
			{
				Int64 num = Int64.Parse(license);
				num = SwapBits(num);
				if (num < 1000000000L || num > 9999999999L)
				{
					message =  "Invalid license";
					return false;
				}
		
				Int64 val = num % 7648337L;
				// Months elapsed since January of a fixed base year, so each calendar month adds
				// one.
				int now = (DateTime.Now.Year-2013)*12 + DateTime.Now.Month-1;
				if (val > now)
				{
					message =  "Invalid license"; 
					return false;
				}

				// A key is therefore accepted for 13 consecutive month counts, from val through
				// val + 12.
				if (now > val + 12L)
				{
					message = "License expired";
					return false;
				}
			}
			catch
			{
				message = "Invalid license"; 
				return false;
			}
			message = null;
			return true;
		}

		/// <summary>
		/// Clearing _validatedLicense makes a re-entered remote key download again. Trial-extension
		/// codes are kept in a comma-separated registry list and refused if already present. Other
		/// keys must be remote or pass CheckLicense before they are stored.
		/// </summary>
		public static bool EnteredLicense(string license)
		{
			if (license != null) {
				_validatedLicense = null;
				
				if (IsTrialProlog(license))
				{
					string prolongs = Registry.GetValue(Key, ProlongsValue, null) as string;
					// With no stored list, the split yields a single empty entry, which never
					// equals a numeric code.
					if ((prolongs??"").Split(',').Contains(license))
					{
						Dialog.Error("This license was already used for this installation. Please contact support for new license. Thank you.");
						return false;
					}
					if (!String.IsNullOrEmpty(prolongs)) prolongs += ",";
					prolongs += license;
					Registry.SetValue(Key, ProlongsValue, prolongs);
					ActivateTrial(true, true);
					return true;
				}
				string message;
				if (IsRemoteLicense(license) || 
					CheckLicense(license, out message)) {
					Registry.SetValue(Key, LicenseValue, license);
					// DoGetLicenseInfo decides remoteness by the '#' prefix of the stored key, not
					// by this product value.
					Registry.SetValue(Key, ProductValue, IsRemoteLicense(license) ? "REMOTE": "PRO");
					ChangedLicense();
					string text = "License succesfully installed. Thank you for registering.";
					if (IsRemoteLicense(license))
					{
						text += "\nLicense will be validated against licensing server.";
						// Clearing the loaded license and its cache file keeps the previous key's
						// remote license from being reused. ValidateRemoteLicense then finds no
						// file and downloads.
						_remoteLicense = null;
						DeleteRemoteLicense();
						ValidateRemoteLicense(license);
					}
					Dialog.Info(text);
					return true;
				}
				else
				{
					// Only reached for a non-remote key, so CheckLicense has set the message.
					Dialog.Error(message);
				}
			}
			return false;
		}

		public static void SetEmail(string email)
		{
			Registry.SetValue(Key, EmailValue, email);
		}

		public static string GetEmail()
		{
			return Registry.GetValue(Key, EmailValue, null) as string;
		}

		/// <summary>
		/// Extension codes are multiples of a fixed divisor whose quotient has five digits
		/// (10001–99999). They are checked before CheckLicense in EnteredLicense.
		/// </summary>
		private static bool IsTrialProlog(string license)
		{
			if (license == null)
				return false;
			Int64 val;
			return Int64.TryParse(license, out val) &&
				val/5648341L >= 10001L && val/5648341L <= 99999L && (val % 5648341L == 0);
		}

		private static bool IsRemoteLicense(string license)
		{
			return license != null && license.StartsWith("#");
		}

		/// <summary>
		/// Sends the key without its leading '#' to the endpoint given by ApiDescriptor and returns
		/// the response body. It runs on a pool thread from ValidateRemoteLicense.
		/// </summary>
		private static string DownloadRemoteLicense(string license)
		{
			WebClient client = new WebClient();
			string url = ApiDescriptor.GetInstance().RemoteLicense +"?license="+license.Substring(1);
			return client.DownloadString(url);
		}

		/// <summary>
		/// The key last sent for validation. Calling again with the same key skips the download
		/// until EnteredLicense clears this field.
		/// </summary>
		private static string _validatedLicense;

		/// <summary>
		/// Set while a download is in flight so that a second download does not start alongside it.
		/// </summary>
		private static bool _validating = false;	
		/// <summary>
		/// Callers cannot await this method. It first reloads the cached file synchronously so a
		/// previously accepted license applies at once, then downloads. The response replaces the
		/// cache only when IsValid is true; an invalid or failed response leaves whatever the file
		/// provided.
		/// </summary>
		private static async void ValidateRemoteLicense(string license)
		{
			if (File.Exists(RemoteLicenseFile))
			{
				_remoteLicense = new RemoteLicense();
				try {
					_remoteLicense.LoadProperties(RemoteLicenseFile);
				}
				catch
				{
					_remoteLicense = null;
				}
			}
			else
			{
				_remoteLicense = null;
			}
			if (_remoteLicense != null) {
				_remoteLicense.StartAddPackagesTask();
			}
			if (_validatedLicense == license)
				return;
			_validatedLicense = license;
			if (_validating)
				return;
			_validating = true;
			try {
				string text = await Task.Run(() => DownloadRemoteLicense(license));
			
				XmlDocument doc = new XmlDocument();
				// With no resolver, external DTDs and entities in the response are not fetched.
				doc.XmlResolver = null;
				doc.LoadXml(text);
				RemoteLicense remoteLicense = new RemoteLicense();
				remoteLicense.LoadProperties(doc.DocumentElement);
				if (remoteLicense.IsValid)
				{
					_remoteLicense = remoteLicense;	
					File.WriteAllText(RemoteLicenseFile, text);
				}
				if (_remoteLicense != null) {
					_remoteLicense.StartAddPackagesTask();
				}
			}
			catch
			{
				// nothing
			}
			finally
			{
				_validating = false;
			}
			// Queued at idle priority on the application dispatcher. It runs after a failed
			// download too, but not after the early returns above.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)ChangedLicense);
		}

		/// <summary>
		/// Uses a fresh GetLicenseInfo instead of the cache. It may start a trial silently, then
		/// shows the about window when a choice is needed or a required email is missing.
		/// </summary>
		public static void AfterStartCheck() {
			LicenseInfo info = GetLicenseInfo();
			if (info.ActivateTrialNow) {
				Licensing.ActivateTrial(false, false);
			}

			if (info.StartBoxRequired || EmailMissing) {
				var model = new AboutWindowViewModel(info);
				Dialog.ShowAboutWindow(model);
			}
		}

		
		public static void UseFreeware() {
			Registry.SetValue(Key, ProductValue, "FREE");
			ChangedLicense();
		}

		public static void RemoveLicense()
		{
			Registry.SetValue(Key, LicenseValue, "");
			Registry.SetValue(Key, ProductValue, "FREE");
			ChangedLicense();
		}

		/// <summary>
		/// The trial end is local midnight 31 days ahead. Setting the product to PRO means an
		/// expired trial later produces the expired message and the start box.
		/// </summary>
		public static void ActivateTrial(bool isProlong=false, bool showInfo=true) {
			DateTime dt = DateTime.Now.Date.AddDays(31d);
			Registry.SetValue(Key, TrialToValue, dt.ToString("s"));
			Registry.SetValue(Key, ProductValue, "PRO");
			ChangedLicense();
			if (showInfo) {
				Dialog.Info(String.Format("Thank you for {0} trial version of {1} PRO.\nYour trial will expire in 30 days.", isProlong ? "prolong" :"activating", "SQL Database Studio"));				
			}
		}

		/// <summary>
		/// An empty feature name is always allowed. A listed feature is enabled for any value other
		/// than "0".
		/// </summary>
		public static bool HasFeature(string feature)
		{
			if (String.IsNullOrEmpty(feature))
				return true;
			return CurrentFeatures.ContainsKey(feature) && CurrentFeatures[feature] != "0";
		}
		
		public static string GetFeature(string feature)
		{
			if (String.IsNullOrEmpty(feature))
				return null;
			if (CurrentFeatures.ContainsKey(feature))
				return CurrentFeatures[feature];
			return null;
		}

		public static bool CheckFeature(string feature, string message) 
		{
			if (!Licensing.HasFeature(feature))
			{
				Dialog.FeatureNotSupportedDialog(message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// A missing, empty or "0" max_documents_count means no limit. Example: with a limit of "5"
		/// and 5 documents already open, the sixth is refused.
		/// </summary>
		public static bool AllowAddDocument(int existingDocumentCount)
		{
			string feature = GetFeature("max_documents_count");
			if (!String.IsNullOrEmpty(feature) && feature != "0") {
				int max = Int32.Parse(feature);
				if (existingDocumentCount >= max) {
					Dialog.FeatureNotSupportedDialog(String.Format("Exceeded max number of documents, {0}.", max));
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Enforced only when require_email is a current feature. The pattern is unanchored, so it
		/// needs only some text, then '@', then text, a dot and more text somewhere in the value.
		/// </summary>
		public static bool EmailMissing
		{
			get
			{
				if (!HasFeature("require_email"))
					return false;
				string email = GetEmail();
				if (String.IsNullOrEmpty(email))
					return true;
				return !Regex.Match(email, ".+\\@.+\\..+").Success;
			}
		}

		/// <summary>
		/// All values are per user. TrialToValue holds the trial end date.
		/// </summary>
		private const string Key = @"HKEY_CURRENT_USER\Software\SDS";
		private const string TrialToValue = "XDate";
		private const string LicenseValue = "License";
		private const string ProductValue = "Product";
		private const string ProlongsValue = "Prolongs";
		private const string EmailValue = "Email";

		/// <summary>
		/// Both caches are reset by ChangedLicense and rebuilt on next access.
		/// </summary>
		private static Dictionary<string,string> _currentFeatures;
		private static LicenseInfo _currentInfo;
	}
}
