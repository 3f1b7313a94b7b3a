/*
 * Lets a tree of programmable objects be detached into, or attached back from, a list view when
 * asked through a messenger message.
 */
using System.Windows;
using System.Windows.Controls;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.TreeModel;
using TeldaVan.Behaviours;
using GalaSoft.MvvmLight.Messaging;

namespace TeldaVan.Controls
{
	/// <summary>
	/// Interaction logic for FunctionsControl.xaml
	/// </summary>
	public partial class FunctionsControl
	{
		public FunctionsControl()
		{
			InitializeComponent();
			Messenger.Default.Register<DetachOrAttachListView>(this, HandleDetachOrAttachListView);
		}

		private void HandleDetachOrAttachListView(DetachOrAttachListView obj)
		{
			// Messages go to every instance, so only the one whose DataContext is the message's
			// model acts.
			if (obj.Model != DataContext)
				return;
			ListViewBehaviour.HandleAttachOrDetachListView<ProgrammableAppObject>(treeView1, obj);
		}

	}
}
