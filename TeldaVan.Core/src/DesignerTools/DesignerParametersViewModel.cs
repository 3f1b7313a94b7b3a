/*
 * Keeps the list of designer parameters and exposes add, remove and reset commands for the view.
 * It writes and reads the parameters as Parameter child elements. On add and remove the list is
 * replaced rather than changed in place, so each edit gives listeners a different list object
 * along with the change notification.
 */
using System.Collections.Generic;
using System.Windows.Input;
using System.Xml;
using TeldaVan.Core.Filtering;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.DesignerTools
{
    public class DesignerParametersViewModel: ViewModelBase, IExplicitXmlPersistent
    {
        public ICommand ResetParametersCommand { get; private set; }
        public ICommand RemoveParamCommand { get; private set; }
        public ICommand AddParamCommand { get; private set; }
        private DesignerParameter _selectedParameter;
        private List<DesignerParameter> _parameters = new List<DesignerParameter>();
        public DesignerParametersViewModel()
        {
            ResetParametersCommand = new RelayCommand(p => ResetParameters());
            // Remove is enabled only while a parameter is selected.
            RemoveParamCommand = new RelayCommand(p => RemoveParam(), p=> SelectedParameter != null);
            AddParamCommand = new RelayCommand(p => AddParam());
        }

        public DesignerParameter SelectedParameter
        {
            get { return _selectedParameter; }
            set
            {
                _selectedParameter = value;
                NotifyChanged("SelectedParameter");
            }
        }

        public List<DesignerParameter> Parameters
        {
            get { return _parameters; }
            set
            {
                _parameters = value;
                NotifyChanged("Parameters");
            }
        }

        private void RemoveParam()
        {
            RemoveParameter(SelectedParameter);
        }

        private void AddParam()
        {
            // Every parameter added through the command starts with the name Param1.
            AddParameter(new DesignerParameter { Name = "Param1" });
        }

        /// <summary>
        /// Copies the list, adds to the copy and swaps it in. A plain List raises no events itself,
        /// so the new reference and the notification are what listeners get.
        /// </summary>
        public void AddParameter(DesignerParameter param)
        {
            var new_parameters = new List<DesignerParameter>(_parameters);
            new_parameters.Add(param);
            _parameters = new_parameters;
            NotifyChanged("Parameters");
        }

        /// <summary>
        /// Uses the same copy-and-swap as AddParameter; removing null or an item not in the list
        /// leaves the copy equal to the old list but still notifies.
        /// </summary>
        public void RemoveParameter(DesignerParameter param)
        {
            var new_parameters = new List<DesignerParameter>(_parameters);
            new_parameters.Remove(param);
            _parameters = new_parameters;
            NotifyChanged("Parameters");
        }

        /// <summary>
        /// Copies each parameter's DefaultValue into its ActualValue, in place on the existing
        /// objects.
        /// </summary>
        private void ResetParameters()
        {
            foreach (var par in Parameters)
            {
                par.ActualValue = par.DefaultValue;
            }
        }

        public void SaveToXml(XmlElement xml)
        {
            foreach (var par in Parameters)
            {
                par.SaveToXml(xml.AddChild("Parameter"));
            }
        }

        /// <summary>
        /// Appends each Parameter element to the current list in place, after any parameters
        /// already present.
        /// </summary>
        public void LoadFromXml(XmlElement xml)
        {
            foreach (XmlElement el in xml.SelectNodes("Parameter"))
            {
                var param = new DesignerParameter();
                param.LoadFromXml(el);
                Parameters.Add(param);
            }
        }
    }
}
