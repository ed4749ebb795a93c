// Stand-in of Android's resource system: the app's resource ids (its generated Resource class), the
// XML it embeds (manifest, layouts, menus, strings), and layout inflation into the stand-in's views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace StandIn
{
	internal sealed class AppResources
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		static readonly Dictionary<string, Type> viewTypes = new Dictionary<string, Type>();
		public readonly Assembly App;
		readonly Dictionary<int, string> names = new Dictionary<int, string>();
		readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		readonly Dictionary<string, string> strings = new Dictionary<string, string>();

		public AppResources(Assembly app)
		{
			App = app;
			var resource = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
			foreach (var kind in resource.GetNestedTypes())
			{
				foreach (var field in kind.GetFields())
				{
					names[(int)field.GetRawConstantValue()] = field.Name;
					ids[kind.Name + "/" + field.Name] = (int)field.GetRawConstantValue();
				}
			}
			foreach (var s in Xml("values/strings.xml").Elements("string")) strings[s.Attribute("name").Value] = s.Value;
		}

		public string Name(int id) => names.TryGetValue(id, out var name) ? name : null;

		public int Id(string name) => ids.TryGetValue("Id/" + name, out var id) ? id : 0;

		public XElement Xml(string name)
		{
			using var stream = App.GetManifestResourceStream(name);
			return XDocument.Load(stream).Root;
		}

		/// <summary>
		/// An unknown id throws a .NET lookup exception here, not Android's
		/// Resources.NotFoundException.
		/// </summary>
		public string GetString(int id) => strings[Name(id)];

		/// <summary>A text as written in XML or an attribute: "@string/x" is looked up.</summary>
		public string Text(string value) => value != null && value.StartsWith("@string/") ? strings[value.Substring(8)] : value;

		public string AppLabel => Text((string)Xml("AndroidManifest.xml").Element("application").Attribute(A + "label"));

		public List<(int id, string title)> Menu(int menu) =>
			Xml("menu/" + Name(menu) + ".xml").Elements("item")
				.Select(i => (ids["Id/" + ((string)i.Attribute(A + "id")).Substring(5)], Text((string)i.Attribute(A + "title")))).ToList();

		/// <summary>
		/// simple_list_item_1 becomes a bare TextView with no id, whereas Android's layout gives it
		/// the id text1.
		/// </summary>
		public View Inflate(int layout, Context context) =>
			layout == Android.Resource.Layout.SimpleListItem1 ? new TextView(context) : Inflate(Xml("layout/" + Name(layout) + ".xml"), context);

		View Inflate(XElement element, Context context)
		{
			var view = (View)Activator.CreateInstance(ViewType(element.Name.LocalName), context);
			var id = (string)element.Attribute(A + "id");
			if (id != null && id.StartsWith("@+id/")) view.Id = ids["Id/" + id.Substring(5)];
			view.Visibility = (string)element.Attribute(A + "visibility") switch
			{
				"gone" => ViewStates.Gone,
				"invisible" => ViewStates.Invisible,
				_ => ViewStates.Visible
			};
			if (view is TextView text)
			{
				text.Text = Text((string)element.Attribute(A + "text")) ?? string.Empty;
				text.Hint = Text((string)element.Attribute(A + "hint"));
			}
			if (view is ViewGroup group)
			{
				foreach (var child in element.Elements()) group.AddView(Inflate(child, context));
			}
			return view;
		}

		/// <summary>The view class a layout tag names: a platform widget by its simple name, others by their full name.</summary>
		static Type ViewType(string tag)
		{
			lock (viewTypes)
			{
				if (!viewTypes.TryGetValue(tag, out var type))
				{
					var name = tag.StartsWith("com.") ? tag.Substring(4) : tag;
					var types = typeof(View).Assembly.GetTypes();
					type = types.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
						?? types.First(t => t.FullName == "Android.Widget." + name || t.FullName == "Android.Views." + name);
					viewTypes[tag] = type;
				}
				return type;
			}
		}
	}
}
