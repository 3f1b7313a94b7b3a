/*
 * Describes a master-detail view for one table data view. The detail is reached along a path of
 * reference columns, and the item can also name a user widget and latitude, longitude or spatial
 * columns. Header text and image come from the table at the end of the path. PathKey turns the
 * path into a single delimited string.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.Relations;
using TeldaVan.Core.Widgets.UserWidgets;
using DbShell.Driver.Common.Utility;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.ProjectItems
{
    public class MasterDetailProjectItem : ProjectItemBase
    {
        public MasterDetailProjectItem(DatabaseProject project)
            : base(project)
        {
            // The path starts empty, so HeaderText and Image return null until at least one
            // reference column is added.
            ColumnsPath = new List<ReferenceColumnModel>();
        }

        /// <summary>
        /// Ordered steps from the master table to the detail table; the last entry's ToColumn
        /// decides which table is shown.
        /// </summary>
        [XmlCollection(typeof(ReferenceColumnModel))]
        public List<ReferenceColumnModel> ColumnsPath { get; set; }
        [XmlElem]
        public string TableDataViewName { get; set; }
        [XmlElem]
        public string UserWidgetName { get; set; }
        [XmlElem]
        public string LatitudeName { get; set; }
        [XmlElem]
        public string LongitudeName { get; set; }
        [XmlElem]
        public string SpatialName { get; set; }

        /// <summary>
        /// Returns null when the path is empty or when the last step has no target column or no
        /// table object.
        /// </summary>
        public string HeaderText
        {
            get
            {
                if (!ColumnsPath.Any())
                    return null;
                var last = ColumnsPath.Last();
                if (last != null && last.ToColumn != null && last.ToColumn.TableDataAppObject != null)
                    return last.ToColumn.TableDataAppObject.Name;
                return null;
            }
        }

        public string Image
        {
            get
            {
                if (!ColumnsPath.Any())
                    return null;
                var last = ColumnsPath.Last();
                if (last != null && last.ToColumn != null && last.ToColumn.TableDataAppObject != null)
                    return last.ToColumn.TableDataAppObject.Image;
                return null;
            }
        }

        /// <summary>
        /// Set only through the UserWidget setter. When it is null, the getter looks up the item by
        /// name in the project.
        /// </summary>
        private UserWidgetProjectItem _userWidget;

        /// <summary>
        /// The getter tries the cached widget first, then looks up UserWidgetName among the project
        /// items. It returns null when the name is empty or missing. The cast throws if that name
        /// belongs to an item of another type.
        /// </summary>
        public UserWidgetProjectItem UserWidget
        {
            get
            {
                if (_userWidget != null)
                    return _userWidget;
                if (string.IsNullOrEmpty(UserWidgetName))
                    return null;
                if (DatabaseProject.Instance.Items.ContainsKey(UserWidgetName))
                    return (UserWidgetProjectItem)DatabaseProject.Instance.Items[UserWidgetName];
                return null;
            }
            // The setter stores the lowercase name, so the name-based lookup uses NameLower.
            set
            {
                _userWidget = value;
                if (value == null)
                    UserWidgetName = null;
                else
                    UserWidgetName = value.NameLower;
            }
        }

        public string PathKey
        {
            get
            {
                return CreatePathKey(ColumnsPath);
            }
        }

        /// <summary>
        /// Joins each column's ToString() with "/". For example, three steps whose strings are a, b
        /// and c give "a/b/c", and an empty list gives the joined result of no elements.
        /// </summary>
        public static string CreatePathKey(List<ReferenceColumnModel> columns)
        {
            return columns.Select(x => x.ToString()).CreateDelimitedText("/");
        }

        public override string Extension
        {
            get
            {
                return "mdet";
            }
        }

        /// <summary>
        /// Both coordinate column names must be set; a single one is not enough to treat the view
        /// as latitude and longitude data.
        /// </summary>
        public bool IsLatLon
        {
            get { return LatitudeName != null && LongitudeName != null; }
        }

        public bool IsSpatial
        {
            get { return SpatialName != null; }
        }

        /// <summary>
        /// Only the view name makes up the item's name, so one master-detail item per table data
        /// view name keeps names distinct.
        /// </summary>
        public override object[] GetNameComponents()
        {
            return (new List<object>() { TableDataViewName }).ToArray();
        }
    }
}
