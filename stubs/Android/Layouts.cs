// The device's layout inflater and animator reader (no Android counterpart of its own: LayoutInflater and
// AnimatorInflater call it). A layout id is resolved to its name through the resource table, then
// <resources folder>/layout/<name>.xml is read. An element name is a class: a bare name is looked for in Android.Widget,
// then Android.Views; a dotted name (androidx.viewpager.widget.ViewPager, a library's view) is matched, ignoring case,
// with the full names of the types of the loaded assemblies and those the app references. Attributes applied: id
// (named through the Resource class, or given a new id), visibility, enabled, alpha, text, hint, checked, src,
// background (a drawable), orientation, gravity, and the layout_ width/height/weight/gravity/margins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    internal static class Layouts
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        static readonly ConcurrentDictionary<string, XDocument> files = new();
        static readonly object gate = new object();
        static Dictionary<string, Type> views;

        internal static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
        {
            var (doc, name) = Load("layout", resource);
            var top = doc.Root;
            if (top.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                AddChildren(context, top, root, name);
                return root;
            }
            var view = Create(context, top, name);
            AddChildren(context, top, view, name);
            if (root != null)
            {
                view.LayoutParameters = Params(root, top);
                if (attachToRoot) { root.AddView(view); return root; }
            }
            return view;
        }

        /// <summary>Whether the animator resource is a &lt;set&gt; (else a single animator).</summary>
        internal static bool IsAnimatorSet(int id) => Load("animator", id).Doc.Root.Name.LocalName == "set";

        static (XDocument Doc, string Name) Load(string kind, int id)
        {
            var device = Device.Require();
            string name = device.ResourceTable.KindOf(id) == kind ? device.ResourceTable.NameOf(id) : null;
            string folder = device.Settings.ResourcesFolder;
            // Reads only the unqualified folder, while Android chooses among qualified ones such
            // as layout-land by the device's configuration.
            string path = name == null || folder == null ? null : Path.Combine(folder, kind, name + ".xml");
            if (path == null || !File.Exists(path))
                throw new Resources.NotFoundException($"Resource ID #0x{id:x}" + (name == null ? "" : $" ({kind}/{name}: no {path ?? "resources folder"})"));
            return (files.GetOrAdd(path, p => XDocument.Load(p, LoadOptions.SetLineInfo)), name);
        }

        static void AddChildren(Context context, XElement element, View parent, string layout)
        {
            foreach (var child in element.Elements())
            {
                if (parent is not ViewGroup group) throw Error(child, layout, $"{parent.GetType().Name} cannot hold child views");
                var view = Create(context, child, layout);
                view.LayoutParameters = Params(group, child);
                AddChildren(context, child, view, layout);
                group.AddView(view);
            }
        }

        static View Create(Context context, XElement e, string layout)
        {
            // Only view is a special tag here; include, fragment and requestFocus, which Android's
            // inflater handles itself, are looked up as view classes.
            string tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
            Type type = Class(tag) ?? throw Error(e, layout, $"Error inflating class {tag}: class not found");
            View view;
            try
            {
                // Falls back to a constructor taking only the context, while Android requires the
                // (Context, IAttributeSet) constructor and fails without it.
                var withAttrs = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                view = (View)(withAttrs != null ? withAttrs.Invoke(new object[] { context, new Attributes(e) }) : Activator.CreateInstance(type, context));
                view.Inflated = true;
                Apply(view, e);
            }
            catch (Exception ex) when (ex is not InflateException)
            {
                throw Error(e, layout, $"Error inflating class {tag}", ex is TargetInvocationException t ? t.InnerException : ex);
            }
            return view;
        }

        /// <summary>The view class of a tag; the index of view classes is built again once when a tag is not in it.</summary>
        static Type Class(string tag)
        {
            if (tag == null) return null;
            // Bare names try two namespaces and lookups ignore case, while Android also tries
            // android.webkit and android.app and needs the exact class name.
            string[] candidates = tag.Contains('.') ? new[] { tag } : new[] { "Android.Widget." + tag, "Android.Views." + tag };
            lock (gate)
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (views == null || attempt == 1)
                        views = Assemblies().SelectMany(SafeTypes).Where(t => t.FullName != null && typeof(View).IsAssignableFrom(t))
                            .GroupBy(t => t.FullName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    foreach (string name in candidates) if (views.TryGetValue(name, out var type)) return type;
                }
            return null;
        }

        /// <summary>This assembly, the loaded ones, the app's (the Resource class's) and those it references.</summary>
        static IEnumerable<Assembly> Assemblies()
        {
            var list = new List<Assembly> { typeof(View).Assembly };
            var app = Device.Current?.Settings.ResourceType?.Assembly;
            if (app != null)
            {
                list.Add(app);
                foreach (var reference in app.GetReferencedAssemblies())
                    try { list.Add(Assembly.Load(reference)); } catch (Exception) { }
            }
            list.AddRange(AppDomain.CurrentDomain.GetAssemblies());
            return list.Distinct();
        }

        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        static void Apply(View view, XElement e)
        {
            var device = Device.Require();
            foreach (var a in e.Attributes().Where(a => a.Name.Namespace == AndroidNs))
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "id":
                        // Framework ids such as @android:id/list leave the id unset, where Android
                        // gives the view the framework's id.
                        if (v.StartsWith("@+id/") || v.StartsWith("@id/")) view.Id = device.ResourceTable.Add("id", v.Substring(v.IndexOf('/') + 1));
                        break;
                    case "visibility": view.Visibility = v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible; break;
                    case "enabled": view.Enabled = v != "false"; break;
                    case "alpha": view.Alpha = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "text" when view is TextView t: t.Text = Text(v); break;
                    case "hint" when view is TextView t: t.Hint = Text(v); break;
                    case "checked" when view is CompoundButton c: c.Checked = v == "true"; break;
                    case "src" when view is ImageView i && Drawable(v) is int src: i.SetImageResource(src); break;
                    case "background" when Drawable(v) is int background: view.SetBackgroundResource(background); break;
                    case "orientation" when view is LinearLayout l: l.Orientation = v == "vertical" ? Orientation.Vertical : Orientation.Horizontal; break;
                    case "gravity" when view is TextView t: t.Gravity = Gravity(v); break;
                }
            }
        }

        static ViewGroup.LayoutParams Params(ViewGroup parent, XElement e)
        {
            string Attr(string name) => (string)e.Attribute(AndroidNs + name);
            var p = parent.GenerateLayoutParams(Size(Attr("layout_width")), Size(Attr("layout_height")));
            if (p is ViewGroup.MarginLayoutParams m)
            {
                int all = Attr("layout_margin") is string s ? Size(s) : 0;
                int Margin(params string[] names) => names.Select(Attr).FirstOrDefault(x => x != null) is string v ? Size(v) : all;
                m.SetMargins(Margin("layout_marginLeft", "layout_marginStart"), Margin("layout_marginTop"), Margin("layout_marginRight", "layout_marginEnd"), Margin("layout_marginBottom"));
            }
            if (p is LinearLayout.LayoutParams lp)
            {
                if (Attr("layout_weight") is string w) lp.Weight = float.Parse(w, CultureInfo.InvariantCulture);
                if (Attr("layout_gravity") is string g) lp.Gravity = Gravity(g);
            }
            if (p is FrameLayout.LayoutParams fp && Attr("layout_gravity") is string fg) fp.Gravity = Gravity(fg);
            return p;
        }

        /// <summary>match_parent -1, wrap_content (or missing) -2, else a dimension in pixels (dp and sp scaled).</summary>
        static int Size(string value)
        {
            if (value == null || value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
            if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
            var metrics = Device.Require().Resources.DisplayMetrics;
            string unit = new string(value.SkipWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            float number = float.Parse(value.Substring(0, value.Length - unit.Length), CultureInfo.InvariantCulture);
            float px = unit switch { "dp" or "dip" => number * metrics.Density, "sp" => number * metrics.ScaledDensity, _ => number };
            // A negative size comes out as 1: a margin of -4dp at density 2 is -8 px, rounds to -7
            // and is raised to 1, while Android gives -8; pt, in and mm are taken as plain pixels,
            // where Android converts them.
            return px == 0 ? 0 : Math.Max(1, (int)(px + 0.5f));
        }

        static string Text(string value)
            => value.StartsWith("@string/") ? Device.Require().Resources.GetString(Device.Require().ResourceTable.IdOf("string", value.Substring(8))) : value;

        /// <summary>The app drawable a value names (framework values such as @android:color/… give null).</summary>
        static int? Drawable(string value)
        {
            // @color/ references and literal colours such as #fff are ignored too, where Android
            // turns them into drawables.
            if (!value.StartsWith("@drawable/") && !value.StartsWith("@mipmap/")) return null;
            int slash = value.IndexOf('/');
            int id = Device.Require().ResourceTable.IdOf(value.Substring(1, slash - 1), value.Substring(slash + 1));
            return id != 0 ? id : throw new Resources.NotFoundException("Drawable resource " + value);
        }

        static GravityFlags Gravity(string value)
            => value.Split('|').Aggregate(GravityFlags.NoGravity, (g, part) => g | part.Trim() switch
            {
                "center" => GravityFlags.Center,
                "center_horizontal" => GravityFlags.CenterHorizontal,
                "center_vertical" => GravityFlags.CenterVertical,
                "left" or "start" => GravityFlags.Left,
                "right" or "end" => GravityFlags.Right,
                "top" => GravityFlags.Top,
                "bottom" => GravityFlags.Bottom,
                _ => GravityFlags.NoGravity,
            });

        static InflateException Error(XElement e, string layout, string message, Exception inner = null)
            => new InflateException($"Binary XML file line #{((IXmlLineInfo)e).LineNumber} in {Device.Require().Settings.PackageName}:layout/{layout}: {message}" + (inner == null ? "" : ": " + inner.Message), inner);

        /// <summary>The element's attributes, for views whose constructor takes them.</summary>
        sealed class Attributes : IAttributeSet
        {
            readonly XAttribute[] attributes;
            public Attributes(XElement e) { attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray(); }
            public int AttributeCount => attributes.Length;
            public string GetAttributeName(int index) => attributes[index].Name.LocalName;
            public string GetAttributeValue(int index) => attributes[index].Value;
            public string GetAttributeValue(string namespaceUri, string name) => attributes.FirstOrDefault(a => a.Name == XName.Get(name, namespaceUri ?? ""))?.Value;
        }
    }
}
