/*
 * Provides an error window, transient for the main window, whose message text and OK action
 * callers set before presenting it. The OK button and the window's close request share one path.
 * If a handler was set, it runs instead of hiding, so that handler must hide or close the window
 * itself. Otherwise the window just hides.
 */
using System;
using Gtk;

namespace FastbootGUI
{
	public class ErrorDialog : Gtk.Window
	{
		private EventHandler ButtonEvent;
		private Gtk.VBox vbox1;
		private Gtk.Label lblError;
		private Gtk.Button btnOK;
		
		public ErrorDialog (MainWindow win): base (Gtk.WindowType.Toplevel)
		{
			Build ();
			this.TransientFor = win;
		}
		
		public void SetErrorText (string text)
		{
			lblError.Text = text;
		}
		
		public void SetButtonEvent (EventHandler handler)
		{
			ButtonEvent = handler;
		}
		
		public new void ActivateFocus ()
		{
			// KeepAbove plus Present raises the dialog over other windows and focuses it. The new
			// keyword hides rather than overrides the base ActivateFocus, so calls through a
			// Gtk.Window reference reach the base method.
			this.KeepAbove = true;
			this.Present ();
		}
		
		protected void OnBtnOKClicked (object sender, EventArgs e)
		{
			if (ButtonEvent != null) {
				ButtonEvent (sender, e);
			} else this.Hide ();
		}
		
		protected void OnDeleteEvent (object sender, DeleteEventArgs a)
		{
			a.RetVal = true;
			// The delete args are passed on as the EventArgs, so a registered handler receives
			// them unchanged.
			OnBtnOKClicked (sender, a);
		}
		
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "FastbootGUI.ErrorDialog";
			this.Title = Mono.Unix.Catalog.GetString ("Error");
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;
			this.BorderWidth = 6;
			
			vbox1 = new Gtk.VBox ();
			vbox1.Name = "vbox1";
			vbox1.Spacing = 6;
			
			lblError = new Gtk.Label ();
			lblError.Name = "lblError";
			vbox1.Add (lblError);
			Gtk.Box.BoxChild lblErrorChild = (Gtk.Box.BoxChild)vbox1 [lblError];
			lblErrorChild.Position = 0;
			
			btnOK = new Gtk.Button ();
			btnOK.CanFocus = true;
			btnOK.Name = "btnOK";
			btnOK.UseUnderline = true;
			btnOK.Label = Mono.Unix.Catalog.GetString ("OK");
			vbox1.Add (btnOK);
			Gtk.Box.BoxChild btnOKChild = (Gtk.Box.BoxChild)vbox1 [btnOK];
			btnOKChild.Position = 1;
			btnOKChild.Expand = false;
			btnOKChild.Fill = false;
			this.Add (vbox1);
			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 300;
			this.DefaultHeight = 100;
			this.Hide ();
			this.DeleteEvent += new Gtk.DeleteEventHandler (OnDeleteEvent);
			btnOK.Clicked += new EventHandler (OnBtnOKClicked);
		}
	}
}
