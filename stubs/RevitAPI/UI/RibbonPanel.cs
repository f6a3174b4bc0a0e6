// Stand-in for the Revit API: only what the add-in calls, written from its callers.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        internal RibbonPanel(string tabName, string name) { TabName = tabName; Name = name; }

        public string Name { get; }
        /// <summary>The tab the panel is on (read by the host).</summary>
        public string TabName { get; }
        /// <summary>What the host shows, in order: one entry per AddItem (one item) or per AddStackedItems (two or three).</summary>
        public List<IList<RibbonItem>> Slots { get; } = new List<IList<RibbonItem>>();

        public RibbonItem AddItem(PushButtonData itemData)
        {
            var item = new PushButton(itemData);
            Slots.Add(new List<RibbonItem> { item });
            return item;
        }

        public IList<RibbonItem> AddStackedItems(PushButtonData item1, PushButtonData item2)
        {
            return Stack(item1, item2);
        }

        public IList<RibbonItem> AddStackedItems(PushButtonData item1, PushButtonData item2, PushButtonData item3)
        {
            return Stack(item1, item2, item3);
        }

        private IList<RibbonItem> Stack(params PushButtonData[] data)
        {
            var items = new List<RibbonItem>();
            foreach (PushButtonData d in data) items.Add(new PushButton(d));
            Slots.Add(items);
            return new List<RibbonItem>(items);
        }
    }
}
