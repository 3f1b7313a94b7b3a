/*
 * Models user-defined widgets: a definition holds a query, widget type, target and parameter list,
 * and each parameter's runtime value turns into a SQL declare/set preamble. The target is kept as
 * a serialized content id that is parsed lazily into a type and properties. Setters notify
 * bindings and mark the attached designer modified, and the definition hands its designer to every
 * parameter. Properties are saved through XmlTool, with the query in a separate ".sql" file next
 * to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Project;
using DbShell.Driver.Common.Sql;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Widgets.UserWidgets
{
	public class WidgetParameter : ViewModelBase
    {
        string _name;
        string _variable;
		WidgetParameterType _dataType;
        bool _mandatory;
        string _defaultValue;
        bool _shared;
		bool _refreshOnChange;
		/// <summary>
		/// Null when the parameter is not open in a designer; UserWidgetDefinition assigns it.
		/// </summary>
		public WidgetDesignerModel LoadedInEditor;

		[XmlElemAttribute]
        public string Name { get { return _name; } set { _name= value; NotifyChanged("Name"); if (LoadedInEditor!= null) { LoadedInEditor.Modify(); } } }

		[XmlElemAttribute]
		public string Variable { get { return _variable; } set { _variable= value; NotifyChanged("Variable"); if (LoadedInEditor != null) { LoadedInEditor.Modify(); } } }
        
		[XmlElemAttribute]
		public WidgetParameterType DataType { get { return _dataType; } set { _dataType= value; NotifyChanged("DataType"); if (LoadedInEditor != null) { LoadedInEditor.Modify(); } } }

		[XmlElemAttribute]
		public bool Mandatory { get { return _mandatory; } set { _mandatory= value; NotifyChanged("Mandatory"); if (LoadedInEditor != null) { LoadedInEditor.Modify(); } } }

		[XmlElemAttribute]
		public string DefaultValue { get { return _defaultValue; } set { _defaultValue= value; NotifyChanged("DefaultValue"); if (LoadedInEditor != null) { LoadedInEditor.Modify(); } } }

		[XmlElemAttribute]
		public bool Shared { get { return _shared; } set { _shared= value; NotifyChanged("Shared"); if (LoadedInEditor!= null) { LoadedInEditor.Modify(); } } }

		[XmlElemAttribute]
		public bool RefreshOnChange { get { return _refreshOnChange; } set { _refreshOnChange= value; NotifyChanged("RefreshOnChange"); if (LoadedInEditor!= null) { LoadedInEditor.Modify(); } } }

		/// <summary>
		/// Text and any type without a case here, including TimeInterval, fall back to
		/// nvarchar(250); GetInitSql declares TimeInterval variables separately.
		/// </summary>
		public string SqlType {
			get {
				switch (DataType) {
					case WidgetParameterType.Text:
						return "nvarchar(250)";
					case WidgetParameterType.DateTime:
						return "datetime";
					case WidgetParameterType.Integer:
						return "int";
					case WidgetParameterType.Boolean:
						return "bit";
					default:
						return "nvarchar(250)";
				}
			}
		}
		/// <summary>
		/// LoadedInEditor is not copied, so the clone is detached and its initializer setters mark
		/// no designer modified.
		/// </summary>
		public WidgetParameter Clone() {
			return new WidgetParameter() {  DataType= DataType, DefaultValue= DefaultValue, Mandatory= Mandatory, Name= Name, RefreshOnChange= RefreshOnChange, Shared= Shared, Variable= Variable };
		}
		/// <summary>
		/// For target key "T1" and name "From" this gives "Parameter.T1.From".
		/// </summary>
		public string GetCacheKey(string targetKey) {
			return "Parameter." + targetKey + "." + Name;
		}
    }

	/// <summary>
	/// Runtime value of one parameter for a widget, stored as a string; the typed properties
	/// convert to and from it.
	/// </summary>
	public class WidgetParameterValue {
		WidgetParameter _parameter;

		public WidgetParameterValue(WidgetParameter parameter) {
			this._parameter = parameter;
		}

		public Widgets.WidgetModels.WidgetModel Widget { get; set; }

		public string Label { get { return _parameter.Name; } }

		string _value;

		/// <summary>
		/// Refreshes the widget first when the parameter asks for it, then stores the value under a
		/// cache key built from the first widget object's target key.
		/// </summary>
		public string Value { get { return _value; } set { 
				_value= value;
				if (_parameter.RefreshOnChange && Widget!= null) {
					Widget.Apply();
				}
				if (Widget!= null && Widget.Objects.Any()) {
					var key= _parameter.GetCacheKey(Widget.Objects[0].UserWidgetTargetCacheKey);
					DatabaseProject.Instance.KeyValueCache[key]= value;
				}
			} }

		public string TextValue { get { return Value; } set { Value = value; } }

		/// <summary>
		/// An empty or unparsable value reads as the current time; the setter stores the sortable
		/// "s" format.
		/// </summary>
		public DateTime DateTimeValue {
			get {
				if (string.IsNullOrEmpty(Value)) {
					return DateTime.Now;
				}
				DateTime res;
				if (!DateTime.TryParse(Value, out res)) {
					return DateTime.Now;
				}
				return res;
			}
			set {
				Value = value.ToString("s");
			}
		}
		public TimeInterval TimeIntervalValue {
			get {
				return new TimeInterval(Value);
			}
			set {
				Value = value.IntervalId;
			}
		}
        
        /// <summary>
        /// Only "1" reads as true; null and any other text read as false.
        /// </summary>
        public bool BoolValue { get { return Value == "1"; } set { Value = (value ? "1" : "0"); } }

		public bool IsTextBoxVisible { get { return _parameter.DataType == WidgetParameterType.Text || _parameter.DataType == WidgetParameterType.Integer; } }

		public bool IsCheckBoxVisible { get { return _parameter.DataType == WidgetParameterType.Boolean; } }

		public bool IsDateTimeVisible { get { return _parameter.DataType == WidgetParameterType.DateTime; } }

		public bool IsTimeIntervalVisible { get { return _parameter.DataType == WidgetParameterType.TimeInterval; } }

		public string Variable { get { return _parameter.Variable; } }
		public string SqlType { get { return _parameter.SqlType; } }
		public WidgetParameter Definition { get { return _parameter; } }

		/// <summary>
		/// Builds a new editor model on each read, wired to read and write TimeIntervalValue.
		/// </summary>
		public DialogModels.TimeIntervalEditorModel TimeIntervalEditor {
			get {
				return new DialogModels.TimeIntervalEditorModel(IsTimeIntervalVisible, () => TimeIntervalValue, x => TimeIntervalValue = x);
			}
		}

		public string GetInitSql(string delim) {
			if (_parameter.DataType == WidgetParameterType.TimeInterval) {
				return string.Format("declare {0}_from datetime{3}set {0}_from='{1:s}'{3}declare {0}_to datetime{3}set {0}_to='{2:s}'{3}", Variable, TimeIntervalValue.From, TimeIntervalValue.To, delim);
			}
			return string.Format("declare {0} {1}{3}set {0}='{2}'{3}", Variable, SqlType, Value?.Replace("'", "''"), delim);
		}

		/// <summary>
		/// Fills only a null value: DateTime gets the current time, Boolean "0", TimeInterval
		/// today's interval; Text and Integer stay null. Assigning goes through the Value setter
		/// and its refresh and cache steps.
		/// </summary>
		public void EnsureValue() {
			if (Value!= null) {
				return;
			}
			switch (_parameter.DataType) {
				case WidgetParameterType.DateTime:
					Value = DateTime.Now.ToString("s");
					break;
				case WidgetParameterType.Boolean:
					Value = "0";
					break;
				case WidgetParameterType.TimeInterval:
					Value = new TimeInterval(PredefinedTimeInterval.Today).IntervalId;
					break;
			}
		}

	}

	/// <summary>
	/// ContentId is the stored form; Type and Properties are parsed from it on first read.
	/// </summary>
	public class UserWidgetTarget {
		Dictionary<string, string> _properties;
		string _type;
		string _contentId;
		[XmlElemAttribute]
		public string ContentId { get { return _contentId; } set { this._contentId = value; Uncompute(); } }

		void Uncompute() {
			_type= null;
			_properties = null;
		}

		public string Type { get { WantComputed(); return _type; } set { this._type = value; } }
		/// <summary>
		/// Null unless both "schema" and "name" are present.
		/// </summary>
		public NameWithSchema FullName { get { if (Properties.ContainsKey("schema") && Properties.ContainsKey("name")) return new NameWithSchema(Properties["schema"], Properties["name"]); return null; } }
		public string Name { get { if (Properties.ContainsKey("name")) return Properties["name"]; return null; } }
		public Dictionary<string, string> Properties { get { WantComputed(); return _properties; } }

		public bool IsTable { get { return Type == "table"; } }
		public bool IsDatabase { get { return Type == "database"; } }

		public string TargetText {
			get {
				if (IsDatabase) {
					return "(Database)";
                }
				if (IsTable) {
					return FullName.ToString();
				}
				return null;
			}
		}

		/// <summary>
		/// A null _properties marks "not parsed yet"; Deserialize fills the dictionary and returns
		/// the type.
		/// </summary>
		void WantComputed() {
			if (_properties != null) return;
            this._properties = new Dictionary<string, string>();
			_type = PropertySerializer.Deserialize(ContentId, _properties);
		}

		/// <summary>
		/// Private, so instances come only from the factory methods.
		/// </summary>
		UserWidgetTarget() { 
		}

		/// <summary>
		/// Assigning ContentId last clears the fields set above, so later reads parse them back
		/// from the serialized string.
		/// </summary>
		public static UserWidgetTarget FromTable(NameWithSchema table) {
			var res = new UserWidgetTarget();
			res._properties = new Dictionary<string, string>();
			res._type = "table";
			if (table!= null) {
				res._properties["name"] = table.Name;
				res._properties["schema"] = table.Schema;
			}

			res.ContentId = PropertySerializer.Serialize(res._type, res._properties);
			return res;
		}
		public static UserWidgetTarget FromDatabase() {
			var res= new UserWidgetTarget();
			res._properties = new Dictionary<string, string>();
			res._type = "database";
			res.ContentId= PropertySerializer.Serialize(res._type, res._properties);
			return res;
		}

		public static UserWidgetTarget FromContentId(string contentId) {
			var res= new UserWidgetTarget();
			res.ContentId = contentId;
			return res;
		}

		public UserWidgetTarget Clone() {
			return FromContentId(ContentId);
		}

		/// <summary>
		/// Only table targets have an initial query, built against the current connection.
		/// </summary>
		public string GetInitialQuery() {
			if (IsTable) {
				return UserWidgetDefinition.CreateGetColumnValuesQuery(FullName, DatabaseConnection.Current);
			}
			return null;
		}
	}
	
	public class UserWidgetDefinition : ViewModelBase {
		string _query;
		WidgetType _widgetType;
        WidgetDesignerModel _loadedInEditor;
        
        [XmlCollectionAttribute(typeof(WidgetParameter))]
		public ObservableCollection<WidgetParameter> Parameters {get; set;}
        
		[XmlElemAttribute]
        public string Description { get; set; }

		[XmlElemAttribute]
		public WidgetType WidgetType { get { return _widgetType; } set { _widgetType= value; NotifyChanged("WidgetType"); if (LoadedInEditor!= null) { LoadedInEditor.Modify(); } } }

		[XmlSubElemAttribute]
		public UserWidgetTarget Target { get; set; }

		public string Query { get { return _query; } set { _query= value; NotifyChanged("Query"); if (LoadedInEditor!= null) { LoadedInEditor.Modify(); } } }
		
		/// <summary>
		/// Subscribes before anything is loaded so that added parameters get names and the
		/// designer; the target defaults to the database.
		/// </summary>
		public UserWidgetDefinition() { 
			Parameters= new ObservableCollection<WidgetParameter>();
			Parameters.CollectionChanged+= Parameters_CollectionChanged;
			Target = UserWidgetTarget.FromDatabase();
		}

		void Parameters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
			if (LoadedInEditor!= null) { LoadedInEditor.Modify(); }
			if (e.Action == NotifyCollectionChangedAction.Add) {
				int i= 1;
				foreach (WidgetParameter p in e.NewItems) {
					if (string.IsNullOrEmpty(p.Variable)) {
						p.Variable = "@par" + (Parameters.Count - e.NewItems.Count + i);
					}
					p.LoadedInEditor= LoadedInEditor;
					i++;
				}
			}
		}
		
		/// <summary>
		/// Pushes the designer to the parameters already present; CollectionChanged covers the ones
		/// added later.
		/// </summary>
		public WidgetDesignerModel LoadedInEditor { get { return _loadedInEditor; } set { _loadedInEditor= value;
				foreach (var p in Parameters) {
					p.LoadedInEditor= value;
				}
		} }
		
		/// <summary>
		/// The copy shares the same Target instance, while parameters are cloned one by one.
		/// </summary>
		public UserWidgetDefinition Clone() {
			var res= new UserWidgetDefinition() {
				Query= Query,
				WidgetType= WidgetType,
				Target= Target,
				Description = Description
			};
			foreach (var p in Parameters) {
				res.Parameters.Add(p.Clone());
            }
			return res;
        }
        
		public string Image {
			get {
                switch (WidgetType) {
					case WidgetType.Properties:
						return "/Images/infosmall.png";
					case WidgetType.Grid:
						return "/Images/table_datasmall.png";
					case WidgetType.Map:
						return "/Images/map_small.png";
				}
				return null;
			}
		}

		public static string CreateGetColumnValuesQuery(NameWithSchema tableName, DatabaseConnection conn) {
			var t = conn.Structure.FindTable(tableName);
			if (t == null || t.PrimaryKey == null || t.PrimaryKey.Columns.Count != 1) {
				return null;
			}
			return SqlDumper.Format(DatabaseConnection.CurrentFactory, "^select * ^from %f where %i=@value", t.FullName, t.PrimaryKey.Columns[0].RefColumnName);
		}
		
		/// <summary>
		/// Query is not an XML-attributed property, so it goes to a sibling file named file +
		/// ".sql".
		/// </summary>
		public void SaveToFile(string file) {
			XmlTool.SaveProperties(this, file);
			System.IO.File.WriteAllText(file + ".sql", Query);
		}

		public void LoadFromFile(string file) {
			// Cleared first so loaded parameters replace the current ones instead of being
			// appended.
			Parameters.Clear();

			XmlTool.LoadProperties(this, file);
			Query = System.IO.File.ReadAllText(file + ".sql");
		}
    }
}
