// Stands in for AndroidX.ViewPager.Widget: the pager asks its adapter for the current page and the pages within the
// offscreen limit on each side (InstantiateItem puts them into the pager), destroys the others, and shows only the
// current page; changing CurrentItem (the host swipes) scrolls one page width per item, raising ScrollChange.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.ViewPager.Widget
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new System.NotSupportedException("Required method instantiateItem was not overridden");
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new System.NotSupportedException("Required method destroyItem was not overridden");
    }

    public class ViewPager : ViewGroup
    {
        readonly List<(int Position, Java.Lang.Object Key)> items = new();
        PagerAdapter adapter;
        int current, limit = 1;

        public ViewPager(Context context) : base(context) { }
        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                foreach (var (position, key) in items) adapter.DestroyItem(this, position, key);
                items.Clear();
                adapter = value;
                current = 0;
                ScrollTo(0, 0);
                Populate();
            }
        }

        /// <summary>At least 1, as on a device.</summary>
        public int OffscreenPageLimit { get => limit; set { limit = System.Math.Max(1, value); Populate(); } }

        public int CurrentItem
        {
            get => current;
            set
            {
                if (adapter == null || adapter.Count == 0) return;
                int item = System.Math.Clamp(value, 0, adapter.Count - 1);
                if (item == current) return;
                current = item;
                Populate();
                // Jumps straight to the page, while AndroidX scrolls smoothly once laid out and
                // tells its page change listeners, which this stub lacks.
                ScrollTo(item * (Width > 0 ? Width : AndroidHost.Device.Require().Settings.WidthPixels), 0);
            }
        }

        /// <summary>
        /// AndroidX also calls the adapter's StartUpdate, SetPrimaryItem and FinishUpdate around
        /// each pass; this stub calls none of them.
        /// </summary>
        void Populate()
        {
            if (adapter == null) return;
            int count = adapter.Count, first = System.Math.Max(0, current - limit), last = System.Math.Min(count - 1, current + limit);
            foreach (var item in items.Where(i => i.Position < first || i.Position > last).ToList())
            {
                items.Remove(item);
                adapter.DestroyItem(this, item.Position, item.Key);
            }
            for (int position = first; position <= last; position++)
                if (!items.Any(i => i.Position == position)) items.Add((position, adapter.InstantiateItem(this, position)));
        }

        internal override IEnumerable<View> Children
        {
            get
            {
                var shown = items.Where(i => i.Position == current).Select(i => i.Key).ToList();
                return base.Children.Where(child => shown.Any(key => adapter.IsViewFromObject(child, key)));
            }
        }
    }
}
