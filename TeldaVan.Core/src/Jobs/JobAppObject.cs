/*
 * Exposes a job project item as an app object; both the default action and the "Job designer" menu
 * entry open it in a new JobViewModel. The covering object key serializes the job name under
 * "job", and the favorite group is "Job".
 */
using System;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.Jobs
{
    public class JobAppObject : FileAppObject
    {
        public JobAppObject(JobProjectItem item) : base(item) { }

        public JobProjectItem Item
        {
            get {
                return (JobProjectItem)_item;
            }
        }

        [PopupMenu("Job designer", MultiMode = MultipleMode.Sequencable, ImageName = "/Images/designersmall.png")]
        public void OpenDefinition()
        {
            MainWindowModel.Instance.OpenContentProjectItem(Item, new JobViewModel());
        }

        public override void DefaultAction()
        {
            OpenDefinition();
        }

        public override string Image
        {
            get { return "/Images/designersmall.png"; }
        }


        public override void ReloadProjectItemsViewModel()
        {
            // Reloads only the lists of JobProjectItem entries.
            MainWindowModel.Instance.ReloadProjectItemLists<JobProjectItem>();
        }

        public override string FavoriteDefaultGroupName
        {
            get
            {
                return "Job";
            }
        }

        public override string GetCoveringObjectKey()
        {
            // Keyed by name alone, so two jobs with the same name produce the same key.
            return Utility.PropertySerializer.Serialize("job",
                new String[] { "name", Item.Name });
        }

        public override string ObjectType
        {
            get
            {
                return "Job Designer";
            }
        }
    }
}
