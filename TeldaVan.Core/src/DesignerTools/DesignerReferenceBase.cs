/*
 * Base for a drawn reference between two designer tables. It stores the routed point list and
 * lines, and derives the end point and a label position from them. When loaded from XML it
 * resolves its tables by unique name. Routing code pushes new points through SetConnectioPoints,
 * which raises notifications only when a point actually moved. Removal and clicks are forwarded to
 * the owning designer view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DesignerTools
{
    public abstract class DesignerReferenceBase: DesignerItemBase
    {
        public abstract DesignerTableBase TableBase1 { get; set; }
        public abstract DesignerTableBase TableBase2 { get; set; }
        public abstract List<DesignerReferenceColumnBase> ColumnsBase { get; }
        public abstract DesignerViewModelBase DesignerBase { get; }
        public ICommand RemoveReferenceCommand { get; private set; }

        public DesignerReferenceBase()
        {
            RemoveReferenceCommand = new RelayCommand(p => RemoveReference());
        }

        public void RemoveReference()
        {
            DesignerBase.RemoveReferenceBase(this);
        }

        public virtual bool IsArrowVisible { get { return true; } }

        public virtual void OnClick()
        {
            DesignerBase.OnReferenceClick(this);
        }

        public string EndSide { get; set; }

        private List<Point> _connectionPoints = new List<Point>();
        private List<ConnectionLine> _connectionLines = new List<ConnectionLine>();
        public List<Point> ConnectionPoints
        {
            get { return _connectionPoints; }
        }

        /// <summary>
        /// Points are compared with the stored ones first; if none differ, the lines argument is
        /// ignored as well and nothing is raised. EndSide has no notification of its own and is
        /// re-announced here, so a new value shows up with the next point change.
        /// </summary>
        public void SetConnectioPoints(List<Point> value, List<ConnectionLine> lines = null)
        {
            if (IsChangedConnectionPoints(value))
            {
                _connectionPoints = value;
                _connectionLines = lines;
                NotifyChanged("ConnectionPoints");
                NotifyChanged("ConnectionLines");
                NotifyChanged("EndSide");
                NotifyChanged("EndPointX");
                NotifyChanged("EndPointY");
                NotifyChanged("MiddleX");
                NotifyChanged("MiddleY");
            }
        }

        public List<ConnectionLine> ConnectionLines
        {
            get { return _connectionLines; }
        }

        /// <summary>
        /// A different count, or any coordinate off by 0.01 or more, counts as a change. For
        /// example, X 10.004 against 10.0 is equal, but 10.02 against 10.0 is not.
        /// </summary>
        private bool IsChangedConnectionPoints(List<Point> value)
        {
            if (value.Count != _connectionPoints.Count)
                return true;
            for (int i = 0; i < _connectionPoints.Count; i++)
            {
                var pt1 = _connectionPoints[i];
                var pt2 = value[i];
                if (Math.Abs(pt1.X - pt2.X) >= 0.01)
                    return true;
                if (Math.Abs(pt1.Y - pt2.Y) >= 0.01)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Last routed point, or 0 while no route has been set; EndPointY works the same way.
        /// </summary>
        public double EndPointX
        {
            get
            {
                if (_connectionPoints.Count > 0)
                    return _connectionPoints.Last().X;
                return 0;
            }
        }

        public double EndPointY
        {
            get
            {
                if (_connectionPoints.Count > 0)
                    return _connectionPoints.Last().Y;
                return 0;
            }
        }

        /// <summary>
        /// Needs at least four points. It averages the second and third points and subtracts 20;
        /// for example, X values 100 and 200 give 130.
        /// </summary>
        public double MiddleX
        {
            get
            {
                if (_connectionPoints.Count < 4)
                    return 0;
                return (_connectionPoints[1].X + _connectionPoints[2].X)/2 - 20;
            }
        }

        public double MiddleY
        {
            get
            {
                if (_connectionPoints.Count < 4)
                    return 0;
                return (_connectionPoints[1].Y + _connectionPoints[2].Y)/2 - 20;
            }
        }

        public virtual void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
        }

        /// <summary>
        /// Properties are loaded first, which runs the Table1Name and Table2Name setters. The
        /// result is false when either name found no table, and the designer then drops the
        /// reference.
        /// </summary>
        public virtual bool LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadProperties(this, xml);
            return TableBase1 != null && TableBase2 != null;
        }

        /// <summary>
        /// Stored by name rather than as an object. The setter looks the table up in DesignerBase,
        /// so the designer's tables must already be in Items when this is set.
        /// </summary>
        [XmlElem]
        public string Table1Name
        {
            get
            {
                return TableBase1.UniqueName;
            }
            set
            {
                TableBase1 = DesignerBase.FindTableByUniqueName(value);
            }
        }

        [XmlElem]
        public string Table2Name
        {
            get
            {
                return TableBase2.UniqueName;
            }
            set
            {
                TableBase2 = DesignerBase.FindTableByUniqueName(value);
            }
        }


    }
}
