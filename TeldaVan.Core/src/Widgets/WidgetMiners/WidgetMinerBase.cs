/*
 * Base for widget miners, which turn a list of application objects plus parameter values into a
 * WidgetModel. Subclasses override LoadDataCore. LoadData wraps it so that any failure becomes an
 * ErrorWidgetModel. OpenDetail, LoadIntoContainer and the detached-open methods deliver the result
 * either at once, when the task has already completed, or after a placeholder and a wait message.
 * A timestamp check discards results that a newer load has replaced. A WidgetLoaded message is
 * sent once a widget is in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.ContentModels;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;
using TeldaVan.Core.MainWindow;
using TeldaVan.Core.Utility;
using System.Windows;
using System.Windows.Threading;

using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.Widgets.WidgetMiners
{
	public abstract class WidgetMinerBase
	{
		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(
System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public abstract string Title { get; }
		public virtual bool IsGroupTitle { get { return false; } }
		public virtual string GroupName { get { return null; } }
		public virtual string Image { get { return null; }  }

		/// <summary>
		/// A null GroupName concatenates as empty, so a miner titled "Text" with no group gets
		/// "/Text", while TextDataWidgetMiner gets "Cell data/Text".
		/// </summary>
		public virtual string Identifier { get { return GroupName + "/" + Title; } }

		public virtual bool AllowMultiple { get { return false; } } 

		public virtual bool OpenDetachedButtonVisible
		{
			get { return !IsGroupTitle; }
		}

		/// <summary>
		/// The default returns no widget, which LoadIntoContainer replaces with its no-data model.
		/// </summary>
		public virtual Task<WidgetModel> LoadDataCore(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
		{
			return Task.FromResult<WidgetModel>(null);
		}
		public async Task<WidgetModel> LoadData(List<AppObject> appobjs, List<WidgetParameterValue> parameters)
		{
			try
			{
				// The call is inside the try, so both synchronous throws from LoadDataCore and
				// faults of its task become an error widget instead of escaping.
				return await LoadDataCore(appobjs, parameters);
			}catch(Exception ex)
			{
				_log.Error("DBSH-00196 Error loading widget data", ex);
				return new ErrorWidgetModel(this, ex, appobjs);
			}
		}

		public virtual List<WidgetParameterValue> GetCachedParameters(List<AppObject> appobjs)
		{
			return null;
		}

		public virtual async void OpenDetail()
		{
			var task = LoadData(GlobalAppObjectSelection.Items,GetCachedParameters(GlobalAppObjectSelection.Items));
			// A completed task is shown at once with no placeholder, and any earlier pending
			// timestamp is cleared.
			if (task.IsCompleted)
			{
				MainWindowModel.Instance.DetailsModel.Widget = task.Result;
				MainWindowModel.Instance.DetailsModel.LoadingWidgetTimestamp = null;
				Messenger.Default.Send(new WidgetLoaded { Model = task.Result });
			}
			else
			{
				var tstamp = DateTime.Now;
				MainWindowModel.Instance.DetailsModel.Widget = new NoDataWidgetModel(this, GlobalAppObjectSelection.Items, null);
				MainWindowModel.Instance.DetailsModel.LoadingWidgetTimestamp = tstamp;
				MainWindowModel.Instance.DetailsModel.SetWaitMessage("Loading widget...");
				
				var widget = await task;
				// If another load has set a newer timestamp while awaiting, this result is
				// dropped.
				if( tstamp != MainWindowModel.Instance.DetailsModel.LoadingWidgetTimestamp) return;
				MainWindowModel.Instance.DetailsModel.Widget = widget;
				Messenger.Default.Send(new WidgetLoaded { Model = widget });
			}
		}

		public async void LoadIntoContainer(IWidgetContainer container, List<AppObject> appobjs)
		{
			// Placeholder for both the loading phase and a null result; it is built from the
			// global selection even when appobjs differs.
			var noDataWidget = new NoDataWidgetModel(this, GlobalAppObjectSelection.Items, container);
			var waitModel = container as ViewModelBase;

			var task = LoadData(appobjs,GetCachedParameters(appobjs));
			if (task.IsCompleted)
			{
				container.Widget = task.Result??noDataWidget;
				container.LoadingWidgetTimestamp = null;

				Messenger.Default.Send(new WidgetLoaded { Model = container.Widget });
				if(waitModel!=null) waitModel.ClearWaitMessage();
			}
			else
			{

				var tstamp = DateTime.Now;
				container.Widget = noDataWidget;
				container.LoadingWidgetTimestamp = tstamp;
				
				if(waitModel!=null) waitModel.SetWaitMessage("Loading widget...");
				
				var widget = await task;
				// A container that started a newer load ignores this result, which also leaves
				// that load's wait message and timestamp in place.
				if (tstamp != container.LoadingWidgetTimestamp) return;
				container.Widget = widget??noDataWidget;
				if(waitModel!=null) waitModel.ClearWaitMessage();
				container.LoadingWidgetTimestamp = null;

				Messenger.Default.Send(new WidgetLoaded { Model = container.Widget });
			}
		}

		public virtual void OpenDetailDetachedCore(List<AppObject> appObjectListOverride)
		{
			DefaultOpenDetailDetached(appObjectListOverride);
		}

		protected async void DefaultOpenDetailDetached(List<AppObject> appObjectListOverride = null)
		{

			var dataTask = LoadData(appObjectListOverride??GlobalAppObjectSelection.Items,GetCachedParameters(appObjectListOverride??GlobalAppObjectSelection.Items));
			var detModel = new DetachedWidgetModel(dataTask);
			// The document opens with the data task, which may still be running.
			await MainWindowModel.Instance.OpenDocumentModel(detModel);

			// Only a task that finished by the time the document opened triggers WidgetLoaded
			// here. It is queued at idle priority so it is sent after pending UI work.
			if (dataTask.IsCompleted)
			{
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(
					() =>
					{
						Messenger.Default.Send(new WidgetLoaded { Model = dataTask.Result });
					}));
			}

		}

		public void OpenDetailDetached(List<AppObject> appObjectListOverride = null)
		{
			var parameters = GetCachedParameters(appObjectListOverride??GlobalAppObjectSelection.Items);
			// With cached parameters present, the default detached path is used even if a subclass
			// overrides OpenDetailDetachedCore.
			if (parameters!=null && parameters.Any())
			{
				DefaultOpenDetailDetached(appObjectListOverride);
				return;
			}

			OpenDetailDetachedCore(appObjectListOverride);
		}
		public virtual void JoinWidget(WidgetMinerBase widget)
		{
		}
	}
}
