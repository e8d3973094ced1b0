using System;
using System.Windows.Forms;

namespace DBControls
{
	/// <summary>
	/// Summary description for FlickerFreeRichEditTextBox.
	/// </summary>
	public class FlickerFreeRichEditTextBox : RichTextBox
	{
		//WM_PAINT will be used to detect if repainting will be required. 
		const short WM_PAINT = 0xf;

		//Boolean to indicate if repainting required. Public so be used by end developer.
		//You can use this to turn off the RichTextbox display whilst highlighting, and then re-enable. 
		public static bool _Paint = true;

		public FlickerFreeRichEditTextBox() : base()
		{

		}

		//Method is inherited from Control.
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == WM_PAINT)
			{
				//If a repaint is required...
				if (_Paint)
				{
					base.WndProc(ref m);
					return;
				}
				//If no repaint required...
				else
				{
					// The paint message is swallowed without calling the base, so the control
					// keeps its old image until painting is re-enabled and a repaint follows.
					m.Result = IntPtr.Zero;
				}
			}
				//Pass Message to the base WndProc falls through to underlying method.
			else
			{
				base.WndProc(ref m);
			}

		}	
	}
}
