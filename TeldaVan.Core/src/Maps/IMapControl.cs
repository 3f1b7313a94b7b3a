/*
 * Map control operations: centering, zoom with enabled checks, HTML export, provider choice.
 */
namespace TeldaVan.Core.Maps
{
	public interface IMapControl
	{

		void CenterMap();
		void ZoomIn();
		void ZoomOut();
		bool ZoomInEnabled { get; }
		bool ZoomOutEnabled { get; }

		void ExportToHtml();		
		void SetMapProvider();
		

		
	}
}
