/*
 * Dialog model for an unsupported feature: it carries a detail message and always names the free
 * product as "EXPRESS".
 */
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.CommandWpf;

namespace TeldaVan.Core.DialogModels
{
    public class FeatureNotSupportedDialogModel : ViewModelBase
    {
        public string DetailMessage { get; set; }

        public string FreeProductName
        {
            get
            {
                return "EXPRESS";
            }
        }
    }
}
