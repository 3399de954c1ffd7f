/*
 * Builds a hidden top-level about window that stacks a bold title, a one-line description and a
 * Close button vertically. The Close button and the window's close request both only hide the
 * window. The same instance therefore stays alive and can be shown again later.
 */
using System;
using Gtk;

namespace FastbootGUI
{
	public class AboutWindow : Gtk.Window
	{
		private Gtk.VBox vbox1;
		private Gtk.Label label1;
		private Gtk.Label label2;
		private Gtk.Button btnClose;
		
		public AboutWindow (): base (Gtk.WindowType.Toplevel)
		{
			Build ();
		}
		
		protected void OnBtnCloseClicked (object sender, EventArgs e)
		{
			this.Hide ();
		}
		
		protected void OnDeleteEvent (object sender, DeleteEventArgs a)
		{
			// Setting RetVal to true marks the delete event as handled, so GTK does not destroy
			// the window and the next line only hides it.
			a.RetVal = true;
			this.Hide ();
		}
		
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "FastbootGUI.AboutWindow";
			this.Title = Mono.Unix.Catalog.GetString ("About Fastboot GUI");
			this.WindowPosition = Gtk.WindowPosition.Center;
			this.BorderWidth = 6;
			
			vbox1 = new Gtk.VBox ();
			vbox1.Name = "vbox1";
			vbox1.Spacing = 6;
			
			label1 = new Gtk.Label ();
			label1.Name = "label1";
			label1.LabelProp = Mono.Unix.Catalog.GetString ("<b>Fastboot GUI</b>");
			// UseMarkup makes the label parse the bold tags instead of showing them as literal
			// text.
			label1.UseMarkup = true;
			vbox1.Add (label1);
			Gtk.Box.BoxChild label1Child = (Gtk.Box.BoxChild)vbox1 [label1];
			label1Child.Position = 0;
			label1Child.Expand = false;
			label1Child.Fill = false;
			
			label2 = new Gtk.Label ();
			label2.Name = "label2";
			label2.LabelProp = Mono.Unix.Catalog.GetString ("Queues fastboot tasks for a Kindle in fastboot mode and runs them.");
			vbox1.Add (label2);
			Gtk.Box.BoxChild label2Child = (Gtk.Box.BoxChild)vbox1 [label2];
			label2Child.Position = 1;
			label2Child.Expand = false;
			label2Child.Fill = false;
			
			btnClose = new Gtk.Button ();
			btnClose.CanFocus = true;
			btnClose.Name = "btnClose";
			btnClose.UseUnderline = true;
			btnClose.Label = Mono.Unix.Catalog.GetString ("Close");
			vbox1.Add (btnClose);
			Gtk.Box.BoxChild btnCloseChild = (Gtk.Box.BoxChild)vbox1 [btnClose];
			btnCloseChild.Position = 2;
			btnCloseChild.Expand = false;
			btnCloseChild.Fill = false;
			this.Add (vbox1);
			if (this.Child != null) {
				// ShowAll makes the children visible, while the window itself stays hidden until
				// something calls Show on it.
				this.Child.ShowAll ();
			}
			this.Hide ();
			this.DeleteEvent += new Gtk.DeleteEventHandler (OnDeleteEvent);
			btnClose.Clicked += new EventHandler (OnBtnCloseClicked);
		}
	}
}
