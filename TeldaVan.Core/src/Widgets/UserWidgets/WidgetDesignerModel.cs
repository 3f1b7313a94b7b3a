/*
 * Backs the widget designer editor. It edits a UserWidgetDefinition whose query stays in sync with
 * the text editor, and it holds a preview model that renders the widget for the selected preview
 * objects. Changing the widget type, target or description marks the document modified and raises
 * change notifications. Refresh and SQL generation are enabled only when exactly one preview
 * object fits the target. The definition is saved to a file or cloned into a project item, and
 * saving broadcasts a message so open widgets can reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;

using TeldaVan.Core.MainWindow;
using System.Xml;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility.Injecting;

namespace TeldaVan.Core.Widgets.UserWidgets
{
	public partial class WidgetDesignerModel : ExecutableTextViewModel
	{
		[XmlThis]
		public UserWidgetDefinition Widget { get; set; }

		public WidgetDesignerPreviewModel Preview { get; private set; }

		public ICommand RefreshPreviewCommand { get; private set; }
		public ICommand SetPreviewSubjectCommand { get; private set; }
		public ICommand GenerateSqlCommand { get; private set; }

		/// <summary>
		/// Selected item in the parameter list; it may be something other than a WidgetParameter,
		/// in which case CurrentParameter is null.
		/// </summary>
		object _currentParameterItem;

		public UserWidgetTarget Target
		{
			get { return Widget.Target; }
			// Keeps _tableName in step with the target so that switching back to table mode can
			// restore the table; a database target clears it.
			set
			{
				Widget.Target = value;
				_tableName = null;
				if (value.IsTable) _tableName = value.FullName.ToString();
			}
		}

		private string _tableName="";

		public WidgetDesignerModel()
		{
			Widget = new UserWidgetDefinition();
			// Links the definition back to this editor before the preview model is created around
			// it.
			Widget.LoadedInEditor = this;
			Preview = new WidgetDesignerPreviewModel(this);
			RefreshPreviewCommand = new RelayCommand(p => RefreshPreview(),
				p => PreviewEnabled());
			SetPreviewSubjectCommand = new RelayCommand(p => Dialog.Info("Please use Details view, choose User widgets/Send to... command"));
			GenerateSqlCommand = new RelayCommand(
				p => GenerateSql(), 
				p => PreviewEnabled()
			);
			TableNames = new List<string>();
			// Needs a current database structure at construction time; the list feeds the
			// table-name choices for a table target.
			TableNames.AddRange(DatabaseConnection.CurrentStructure.Tables.Select(x=>x.FullName.ToString()));

		}

		/// <summary>
		/// Gates both RefreshPreviewCommand and GenerateSqlCommand, which is why GenerateSql can
		/// index PreviewAppObjects[0] directly.
		/// </summary>
		private bool PreviewEnabled()
		{
			return PreviewAppObjects.Count == 1 && PreviewAppObjects[0].IsCompatibleWithTarget(Target);
		}

		/// <summary>
		/// Shares the preview model's list rather than keeping a copy, so setting it replaces the
		/// list the preview loads from.
		/// </summary>
		public List<AppObject> PreviewAppObjects
		{
			get
			{
				return Preview._previewAppObjects;
			}
			set
			{
				Preview._previewAppObjects = value;
				NotifyChanged("PreviewObjectsText");
			}
		}

		public string PreviewObjectsText
		{
			get {
				return GlobalAppObjectSelection.GetObjectsDisplayText(PreviewAppObjects);
			}
			set
			{
			}
		}

		public WidgetType WidgetType
		{
			get
			{
				return Widget.WidgetType;
			}
			set
			{
				Widget.WidgetType = value;
				Modify();
				NotifyChanged("WidgetType");
				// Changing the type re-renders the preview right away instead of waiting for a
				// manual refresh.
				RefreshPreview();
			}
		}

		/// <summary>
		/// Clears messages and error markers from the previous run before loading, so any errors
		/// shown belong only to the new load.
		/// </summary>
		public void RefreshPreview()
		{
			Messages.Clear();
			NotifyChanged("PaneHolder");
			RemoveErrorMarkers();
			Preview.LoadPreview();
		}

		public WidgetParameter CurrentParameter
		{
			get
			{
				return CurrentParameterItem as WidgetParameter;
			}
		}

		public object CurrentParameterItem
		{
			get
			{
				return _currentParameterItem;
			}
			set
			{
				_currentParameterItem = value;
				NotifyChanged("CurrentParameter");
				NotifyChanged("CurrentParameterItem");
				NotifyChanged("CurrentParameterEnabled");
			}
		}

		public bool CurrentParameterEnabled
		{
			get
			{
				return CurrentParameter != null;
			}
		}

		protected override void OnTextChanged()
		{
			base.OnTextChanged();
			// Keeps Widget.Query equal to the editor text, so saving and previewing use the
			// current SQL without a separate sync step.
			if (Widget != null) Widget.Query = Document.Text;
		}

		public override void ReloadProjectItemsViewModel()
		{
			MainWindowModel.Instance.ReloadProjectItemLists<UserWidgetProjectItem>();
		}

		protected override ContentBasedProjectItem CreateProjectItem()
		{
			return new UserWidgetProjectItem(DatabaseProject.Instance);
		}

		public override string Extension
		{
			get { return "dawi"; }
		}

		protected override void AfterSave()
		{
			base.AfterSave();
			// The file name is lowercased before the directory is removed, so "C:\W\Top.dawi" is
			// sent as "top.dawi".
			Messenger.Default.Send(new WidgetDefinitionChanged {ItemNameLower = Path.GetFileName(FileName.ToLower())} );
		}

		public override string Image
		{
			get
			{
				return "/Images/object_design_small.png";
			}
		}

		public Array Widgets
		{
			get { return Enum.GetValues(typeof(WidgetType)); }
		}

		public Array ParameterTypes
		{
			get { return Enum.GetValues(typeof (WidgetParameterType)); }
		}

		public override bool? RequestReuse()
		{
			return true;
		}

		public override string GetContentKey(bool includeConnection)
		{
			// An unsaved designer has no file name and therefore no content key.
			if (FileName != null) return CreateContentKey(includeConnection, "widget_designer", "file", FileName);
			return null;
		}

		public override bool AllowAutoSave
		{
			get
			{
				return false;
			}
		}

		public override string GeneratedPrefix
		{
			get
			{
				return "Widget";
			}
		}

		protected override string DialogFilter
		{
			get { return "Data widget (.dawi)|*.dawi"; }
		}

		public List<string> TableNames { get; set; }

		public bool IsTableTarget
		{
			get
			{
				return Widget.Target.IsTable;
			}
			// Only a true value acts, as with a radio pair. It rebuilds the table target from the
			// last remembered _tableName, so switching from database back to table restores the
			// earlier table.
			set
			{
				if (value)
				{
					Widget.Target = UserWidgetTarget.FromTable(NameWithSchema.Parse(_tableName));
					NotifyChangedTarget();
				}
			}
		}

		public string Description
		{
			get
			{
				return Widget.Description;
			}
			set
			{
				Widget.Description = value;
				Modify();
				NotifyChanged("Description");
			}
		}

		public override void DeserializeFromXml(XmlElement xml)
		{
			base.DeserializeFromXml(xml);
			// Restoring state from XML is not an edit, so the modified flag is cleared afterwards.
			Unmodify();
		}

		public bool IsDatabaseTarget
		{
			get
			{
				return Widget.Target.IsDatabase;
			}
			set
			{
				if (value)
				{
					Widget.Target = UserWidgetTarget.FromDatabase();
					NotifyChangedTarget();
				}
			}
		}

		public string TargetTableText
		{
			get
			{
				if (Target !=null && Target.IsTable && Target.FullName != null) return Target.FullName.ToString();
				return "";
			}
			// Keeps the raw text and parses it into a schema-qualified name for the target.
			set
			{
				_tableName = value;
				Target = UserWidgetTarget.FromTable(NameWithSchema.Parse(value));
				NotifyChangedTarget();
			}
		}

		/// <summary>
		/// Notifies all three target-related properties because any one target change alters all of
		/// them, then marks the document modified.
		/// </summary>
		private void NotifyChangedTarget()
		{
			NotifyChanged("IsDatabaseTarget");
			NotifyChanged("IsTableTarget");
			NotifyChanged("TargetTableText");
			Modify();
		}

		protected override void AfterLoad()
		{
			base.AfterLoad();
			if (Target != null && Target.IsTable)
			{
				// Seeds _tableName from the loaded target so IsTableTarget can restore it later.
				_tableName = Target.FullName.ToString();
			}
		}

		protected override void DoSaveFile(string fileName)
		{
			Widget.SaveToFile(fileName);
		}

		protected override void DoLoadFile(string filename)
		{
			Widget.LoadFromFile(filename);
			// Puts the loaded query into the editor; OnTextChanged then writes it back into
			// Widget.Query.
			SetEditorText(Widget.Query);
		}

		/// <summary>
		/// Stores a clone so later edits in the designer do not change the project item's
		/// definition until the next save.
		/// </summary>
		protected override void DoSaveToProjectItem(ContentBasedProjectItem item)
		{
			((UserWidgetProjectItem)item).Definition = Widget.Clone();
		}

		/// <summary>
		/// Opens the script the preview runs for its object (initialization, parameters, query) in a new SQL window.
		/// </summary>
		void GenerateSql()
		{
			var miner = new Widgets.WidgetMiners.UserWidgetMiner(this);
			MainWindowModel.Instance.NewSqlWindow(miner.GetQuery(PreviewAppObjects[0], miner.GetCachedParameters(PreviewAppObjects)));
		}

		protected override int GetSqlErrorStartLine()
		{
			return -1;
		}
	}
}
