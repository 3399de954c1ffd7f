/*
 * Collects a root password in a masked entry and hands it to the main window. On OK, a non-empty
 * entry is stored in MainWindow's static pass field, the entry is cleared and the dialog hides.
 * Only then is StartProcessEx called on the window given to the constructor, so that call sees
 * pass already set. Cancel and the window's close request just hide the dialog without touching
 * pass.
 */
using System;
using Gtk;

namespace FastbootGUI
{
	public class PasswordDialog : Gtk.Window
	{
		private MainWindow win;
		private Gtk.VBox vbox1;
		private Gtk.Label label1;
		private Gtk.Entry entryPassword;
		private Gtk.HBox hbox1;
		private Gtk.Button btnCancel;
		private Gtk.Button btnOK;
		
		public PasswordDialog (MainWindow win_): base (Gtk.WindowType.Toplevel)
		{
			Build ();
			// The window is kept so that OnBtnOKClicked can resume the main window's work once a
			// password is entered.
			win = win_;
			this.TransientFor = win_;
		}
		
		protected void OnBtnOKClicked (object sender, EventArgs e)
		{
			// An empty entry leaves the dialog open and does nothing, so StartProcessEx never runs
			// from here without a password.
			if (String.Compare (entryPassword.Text, "") == 0) return;
			MainWindow.pass = entryPassword.Text;
			// Clearing the entry means the dialog starts empty the next time it is shown.
			entryPassword.Text = "";
			this.Hide ();
			win.StartProcessEx ();
		}
		
		protected void OnBtnCancelClicked (object sender, EventArgs e)
		{
			this.Hide ();
		}
		
		protected void OnDeleteEvent (object sender, DeleteEventArgs a)
		{
			a.RetVal = true;
			// RetVal true stops GTK from destroying the window, so the same instance can be shown
			// again.
			this.Hide ();
		}
		
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "FastbootGUI.PasswordDialog";
			this.Title = Mono.Unix.Catalog.GetString ("Root password");
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;
			this.BorderWidth = 6;
			
			vbox1 = new Gtk.VBox ();
			vbox1.Name = "vbox1";
			vbox1.Spacing = 6;
			
			label1 = new Gtk.Label ();
			label1.Name = "label1";
			label1.LabelProp = Mono.Unix.Catalog.GetString ("Fastboot needs root rights. Enter the root password:");
			vbox1.Add (label1);
			Gtk.Box.BoxChild label1Child = (Gtk.Box.BoxChild)vbox1 [label1];
			label1Child.Position = 0;
			label1Child.Expand = false;
			label1Child.Fill = false;
			
			entryPassword = new Gtk.Entry ();
			entryPassword.CanFocus = true;
			entryPassword.Name = "entryPassword";
			// Visibility false masks the typed characters in the entry.
			entryPassword.Visibility = false;
			vbox1.Add (entryPassword);
			Gtk.Box.BoxChild entryPasswordChild = (Gtk.Box.BoxChild)vbox1 [entryPassword];
			entryPasswordChild.Position = 1;
			entryPasswordChild.Expand = false;
			entryPasswordChild.Fill = false;
			
			hbox1 = new Gtk.HBox ();
			hbox1.Name = "hbox1";
			hbox1.Spacing = 6;
			
			btnCancel = new Gtk.Button ();
			btnCancel.CanFocus = true;
			btnCancel.Name = "btnCancel";
			btnCancel.UseUnderline = true;
			btnCancel.Label = Mono.Unix.Catalog.GetString ("Cancel");
			hbox1.Add (btnCancel);
			Gtk.Box.BoxChild btnCancelChild = (Gtk.Box.BoxChild)hbox1 [btnCancel];
			btnCancelChild.Position = 0;
			
			btnOK = new Gtk.Button ();
			btnOK.CanFocus = true;
			btnOK.Name = "btnOK";
			btnOK.UseUnderline = true;
			btnOK.Label = Mono.Unix.Catalog.GetString ("OK");
			hbox1.Add (btnOK);
			Gtk.Box.BoxChild btnOKChild = (Gtk.Box.BoxChild)hbox1 [btnOK];
			btnOKChild.Position = 1;
			vbox1.Add (hbox1);
			Gtk.Box.BoxChild hbox1Child = (Gtk.Box.BoxChild)vbox1 [hbox1];
			hbox1Child.Position = 2;
			hbox1Child.Expand = false;
			hbox1Child.Fill = false;
			this.Add (vbox1);
			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 300;
			this.DefaultHeight = 120;
			this.Hide ();
			this.DeleteEvent += new Gtk.DeleteEventHandler (OnDeleteEvent);
			btnCancel.Clicked += new EventHandler (OnBtnCancelClicked);
			btnOK.Clicked += new EventHandler (OnBtnOKClicked);
		}
	}
}
