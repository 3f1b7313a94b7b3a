/*
 * Stores a user-defined widget as a project item. The widget definition is kept in the item's
 * properties file, and its SQL query goes in a companion ".sql" file beside it. Content reads and
 * writes Definition.Query, and ContentPath points at that companion file, so the base class loads
 * and saves the query separately from the definition. Renaming moves both files. Several name
 * properties let a predefined name, when one is set, take precedence over the file name.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.IO;

namespace TeldaVan.Core.Widgets.UserWidgets
{
	public class UserWidgetProjectItem : ContentBasedProjectItem
	{
		/// <summary>
		/// When non-null, marks the item as predefined and replaces Name in PaneName,
		/// NameOrPredefined and DisplayName.
		/// </summary>
		string _predefinedName;

		/// <summary>
		/// The whole definition is serialized as this item's XML content; Target, Description,
		/// WidgetImage and Content all read through it, so it must not be null.
		/// </summary>
		[XmlThis]
		public UserWidgetDefinition Definition { get; set; }

		public UserWidgetTarget Target
		{
			get { return Definition.Target; }
		}

		/// <summary>
		/// Maps the base-class text content onto the definition's query, so loading the ".sql" file
		/// fills Definition.Query.
		/// </summary>
		public override string Content
		{
			get
			{
				return Definition.Query;
			}
			set
			{
				Definition.Query = value;
			}
		}

		public UserWidgetProjectItem(DatabaseProject project)
			: base(project)
		{
			Definition = new UserWidgetDefinition();
		}

		public override string Extension
		{
			get
			{
				return "dawi";
			}
		}

		/// <summary>
		/// For an item at "Top.dawi" the query lives in "Top.dawi.sql".
		/// </summary>
		public string SqlFileName { get { return FullPath + ".sql"; } }
		public override string ContentPath { get { return SqlFileName; } }

		public string PaneName { get { return _predefinedName ?? Name; } }

		public bool IsPredefinedWidget { get { return _predefinedName != null; } }
		public string PredefinedName { get { return _predefinedName; } }

		public string NameOrPredefined { get { return PredefinedName ?? Name; } }

		public string DisplayName
		{
			get
			{
				if (PredefinedName != null) return PredefinedName;
				// Strips only the last extension, so "Top.dawi" shows as "Top".
				if (Name != null) return System.IO.Path.GetFileNameWithoutExtension(Name);
				return null;
			}
		}

		public string Description
		{
			get
			{
				return Definition.Description;
			}
		}

		public bool IsDescription
		{
			get
			{
				return !String.IsNullOrEmpty(Description);
			}
		}

		public string WidgetImage
		{
			get
			{
				return Definition.Image;
			}
		}

		/// <summary>
		/// The definition itself (everything except the query text) is written to the item's own
		/// path.
		/// </summary>
		public override string PropertiesFilePath
		{
			get
			{
				return FullPath;
			}
		}

		public string NameWithDescription
		{
			get
			{
				if (String.IsNullOrEmpty(Description)) return NameOrPredefined;
				// With description "Row counts" this gives "Top.dawi - Row counts".
				return String.Format("{0} - {1}", NameOrPredefined, Description);
			}
		}

		protected override void RenameProjectItemFile(string oldFile, string newFile)
		{
			// The base class moves the properties file first; the companion query file is then
			// moved to match, so both keep the same base name.
			base.RenameProjectItemFile(oldFile, newFile);
			System.IO.File.Move(oldFile + ".sql", newFile + ".sql");
		}

		public override AppObject CreateAppObject()
		{
			return new WidgetAppObject(this);
		}
	}
}
