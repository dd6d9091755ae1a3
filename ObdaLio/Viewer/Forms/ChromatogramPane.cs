/*
 * Wraps a ChromatogramPaneView as this control's view and exposes it through a typed getter.
 */
using BaseLib.Forms.Base;

namespace ObdaLio.Viewer.Forms{
	public class ChromatogramPane : BasicControl{

		public ChromatogramPane(){
			view = new ChromatogramPaneView();
			view.Activate(this);
		}

		public ChromatogramPaneView GetView(){
			return (ChromatogramPaneView) view;
		}
	}
}
