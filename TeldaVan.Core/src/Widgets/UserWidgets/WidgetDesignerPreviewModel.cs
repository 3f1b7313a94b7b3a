/*
 * Renders the designer's preview: it runs a UserWidgetMiner built on the designer over the preview
 * objects and shows the resulting widget model. Each load is tagged with its start time. A result,
 * an error or the clearing of the wait message is applied only if no newer load has started since,
 * so overlapping refreshes leave the display showing the latest one. Errors become an
 * ErrorWidgetModel and are also reported to the designer's message log.
 */
using System;
using System.Collections.Generic;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;

using TeldaVan.Core.Widgets.WidgetModels;
using System.Data.SqlClient;
using DbShell.Driver.Common;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;

namespace TeldaVan.Core.Widgets.UserWidgets
{
	public class WidgetDesignerPreviewModel : ViewModelBase, IWidgetContainer
	{
		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(
System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private WidgetModel _widget;
		private WidgetDesignerModel _designer;


		public WidgetModel Widget
		{
			get { return _widget; }
			set
			{
				// must switch container before change of widget, because widget may not be reusable
				if (_widget != null) _widget.Container = null;
				_widget = value;
				if (_widget != null) _widget.Container = this;
				NotifyChanged("Widget");
			}
		}

		public DateTime? LoadingWidgetTimestamp { get; set; }

		public WidgetDesignerPreviewModel(WidgetDesignerModel designer)
		{
			_designer = designer;
		}

		/// <summary>
		/// Owned here but read and replaced through WidgetDesignerModel.PreviewAppObjects.
		/// </summary>
		internal List<AppObject> _previewAppObjects = new List<AppObject>();
		/// <summary>
		/// Start time of the most recent LoadPreview call, or null when no load is pending.
		/// </summary>
		private DateTime? _loadingTime = null;

		/// <summary>
		/// Because this is async void, any failure must be handled inside; the catch blocks turn it
		/// into an error widget instead.
		/// </summary>
		public async void LoadPreview()
		{
			var miner = new Widgets.WidgetMiners.UserWidgetMiner(_designer);
			var tm = DateTime.Now;
			try {
				_designer.DispatchLogInfo("Started loading widget");
				// A later call overwrites this value, so the earlier call's checks against tm fail
				// and its outcome is dropped.
				_loadingTime = tm;
				SetWaitMessage("Loading widget data");
				var wgt = await miner.LoadDataCore(_previewAppObjects,miner.GetCachedParameters(_previewAppObjects));
				if (tm == _loadingTime) Widget = wgt;
				if (tm == _loadingTime) _designer.DispatchLogInfo(String.Format("Widget loaded, duration={0:0.0} seconds", (DateTime.Now - tm).TotalSeconds));
			}
			catch (SqlException ex)
			{
				if (tm == _loadingTime)
				{
					_log.Error("DBSH-00194 Error loading widget preview", ex);
					Widget = new ErrorWidgetModel(miner, ex,_previewAppObjects);
					// SQL errors go to the designer's SQL error handling, while other exceptions
					// are logged only as a message.
					_designer.DispatchSqlException(ex);
				}
			}
			catch (Exception ex)
			{
				if (tm == _loadingTime)
				{
					_log.Error("DBSH-00195 Error loading widget preview", ex);
					Widget = new ErrorWidgetModel(miner, ex, _previewAppObjects);
					_designer.DispatchLogError(ex.Message);
				}
			}
			finally
			{
				if (tm == _loadingTime)
				{
					ClearWaitMessage();
					// Cleared only by the latest load, so an older load finishing late cannot
					// remove the wait message of a newer one.
					_loadingTime = null;
				}
			}
		}
	}
}
