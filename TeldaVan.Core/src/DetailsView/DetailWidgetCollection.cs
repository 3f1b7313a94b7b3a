using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.DetailsView
{
    /// <summary>
    /// The widget miners offered for the selected objects, filled by AppObject.GetDetails. A miner
    /// whose identifier is already present is joined into the first one when it allows multiple
    /// objects, otherwise dropped, so each widget is offered once.
    /// </summary>
    public class DetailWidgetCollection
    {
        private readonly List<WidgetMinerBase> _miners = new List<WidgetMinerBase>();

        public void Add(WidgetMinerBase miner)
        {
            var existing = _miners.FirstOrDefault(x => x.Identifier == miner.Identifier);
            if (existing == null)
            {
                _miners.Add(miner);
                return;
            }
            if (existing.AllowMultiple)
                existing.JoinWidget(miner);
        }

        public List<WidgetMinerBase> Miners
        {
            get { return _miners; }
        }

        /// <summary>
        /// The miners sorted by group (first appearance), each named group led by its title entry.
        /// </summary>
        public List<WidgetMinerBase> GetGroupedList()
        {
            var res = new List<WidgetMinerBase>();
            foreach (var group in _miners.GroupBy(x => x.GroupName))
            {
                if (group.Key != null)
                    res.Add(new GroupWidgetMiner(group.Key));
                res.AddRange(group);
            }
            return res;
        }
    }
}
