/*
 * Holds the license window's message, trial flag and entered key, and decides which button is the
 * default. Start is the default once a key is present, and Purchase otherwise. Setting LicenseKey
 * notifies both flags because they are derived from it.
 */
#region Using Directives

using System;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class LicenseWindowModel: ViewModelBase
    {
        public string Message
        {
            get;
            set;
        }

        private string _licenseKey;
        
        public bool TrialEnabled{get;set;}

        public string LicenseKey
        {
            get
            {
                return _licenseKey;
            }
            set
            {
                _licenseKey = value;
                NotifyChanged(nameof(LicenseKey));
                NotifyChanged(nameof(PurchaseIsDefault));
                NotifyChanged(nameof(StartIsDefault));
            }
        }

        public bool StartIsDefault
        {
            get
            {
                // For example, a null or "" key gives false here, which makes Purchase the
                // default.
                return !String.IsNullOrEmpty(_licenseKey);
            }
        }

        public bool PurchaseIsDefault
        {
            get
            {
                return !StartIsDefault;
            }
        }
    }
}
