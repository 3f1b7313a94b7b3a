/*
 * Builds one grid model from the selected app objects by having each object add its own items into
 * it, selected by this miner's title. The title shows that label with a count, while the
 * identifier is the bare label. Several miners of this kind may be combined, and joining adds
 * their counts so the title shows the total.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
    public class ColumnsLikeGridWidgetMiner : WidgetMinerBase
    {
        private string _image;
        private string _title;
        private int _count;

        public override string Title
        {
            get { return string.Format("{0} ({1})", _title, _count); }
        }

        public override string Identifier
        {
            get { return _title; }
        }

        public override string Image
        {
            get { return _image; }
        }

        public override string GroupName
        {
            get { return "Items"; }
        }

        public ColumnsLikeGridWidgetMiner(string title, string image, int count)
        {
            _title = title;
            _image = image;
            _count = count;
        }

        /// <summary>
        /// Every selected object writes into the same widget instance, so the grid holds items from
        /// all of them in selection order. The parameters are not used.
        /// </summary>
        public override Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
        {
            var widget = new ColumnsLikeGridWidgetModel(this, appobjs);
            foreach (var item in appobjs)
            {
                item.GetColumnsLikeItems(_title, widget);
            }

            return Task.FromResult((WidgetModel)widget);
        }

        public override void JoinWidget(WidgetMinerBase widget)
        {
            // The cast requires the joined miner to be of this same type. For example, joining a
            // miner with count 2 into one with count 3 changes this title to "label (5)".
            _count += ((ColumnsLikeGridWidgetMiner)widget)._count;
        }

        public override bool AllowMultiple
        {
            get
            {
                return true;
            }
        }
    }
}
