/*
 * A step-by-step help window that guides the user through putting a Kindle into fastboot mode,
 * showing one page of instructions and usually a picture for each step. Build creates the widget
 * tree and wires up the button handlers. The constructor then stores the OS string and the main
 * window and loads the first picture. Next and Previous move an integer step counter between 0 and
 * stateMAX and call Fsm, which redraws the text and image for that step. On Windows, step 4 shows
 * buttons that install a USB driver through a native libusb0 call, and ShowError reports the
 * result in the main window's error dialog.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using Gtk;

namespace FastbootGUI
{
	public class HelpWindow : Gtk.Window
	{
		/// <summary>
		/// Loader image: Fsm sets its File to a picture path, then copies its Pixbuf into image2,
		/// which is the widget actually on screen.
		/// </summary>
		private Image pic;
		/// <summary>
		/// Used only to reach the main window's ErrorD dialog when reporting driver install
		/// results.
		/// </summary>
		private MainWindow win;
		/// <summary>
		/// OS description from the caller. Any string containing "Windows" selects backslash paths
		/// and enables the driver controls.
		/// </summary>
		private string os;
		/* How much steps do we have */
		private int state = 0;
		/// <summary>
		/// Upper bound of state. Next stops incrementing once state equals it, so with 5 the pages
		/// are steps 0 through 5, six in all.
		/// </summary>
		private int stateMAX = 5;

		/// <summary>
		/// Widgets created by Build. Outside Build, only image2, textview3, the four buttons and
		/// frame1 are used.
		/// </summary>
		private Gtk.HBox hbox1;
		private Gtk.VBox vbox2;
		private Gtk.HBox hbox2;
		private Gtk.Image image2;
		private Gtk.VBox vbox5;
		private Gtk.ScrolledWindow GtkScrolledWindow;
		private Gtk.TextView textview3;
		private Gtk.HBox hbox3;
		private Gtk.VBox vbox6;
		private Gtk.Button BtnPrev;
		private Gtk.Fixed fixed1;
		private Gtk.VBox vbox1;
		private Gtk.Button BtnNext;
		private Gtk.Frame frame1;
		private Gtk.Alignment GtkAlignment;
		private Gtk.VBox vbox7;
		private Gtk.VBox vbox3;
		private Gtk.Button BtnK4Driver;
		private Gtk.Button BtnKTDriver;
		private Gtk.Label GtkLabel5;
		
		public HelpWindow (string os_, MainWindow win_) :
			base (Gtk.WindowType.Toplevel)
		{
			// Must run first, because the lines below read frame1, the driver buttons and image2,
			// which Build creates.
			this.Build ();
			
			this.os  = os_;
			win = win_;
			
			// A literal pattern makes this a substring test: "Microsoft Windows NT" matches, while
			// "Unix 5.4" does not.
			if (Regex.IsMatch (os_, "Windows"))
			{
				// Keeps the driver controls hidden on Windows until step 4 reveals them.
				frame1.Visible = false;
				BtnK4Driver.Visible = false;
				BtnKTDriver.Visible = false;
				// Picture paths are built from the process's current working directory, so the lib
				// folder must sit under whatever directory the program was started from.
				pic = new Image (System.IO.Directory.GetCurrentDirectory () + @"\lib\pics\1.jpg");
			}
			else
			{
				pic = new Image (System.IO.Directory.GetCurrentDirectory () + "/lib/pics/1.jpg");
			}
			// Shows the step 0 picture. The step 0 text is already set by Build.
			image2.Pixbuf = pic.Pixbuf;
		}

		/// <summary>
		/// Advances one step, but never past stateMAX. At step 5, another click just redraws step
		/// 5.
		/// </summary>
		protected void OnBtnNextClicked (object sender, System.EventArgs e)
		{
			if (state != stateMAX)
			{
				state++;
			}

			this.Fsm ();
		}

		protected void OnBtnFinishClicked (object sender, System.EventArgs e)
		{
			// Only hides the window. It does not reset state.
			this.Hide ();
		}

		protected void OnBtnPrevClicked (object sender, System.EventArgs e)
		{
			// Goes back one step, never below 0. At step 0 it redraws step 0.
			if (state != 0)
			{
				state--;
			}

			this.Fsm ();
		}

		/* Where state automaton begin */
		private void Fsm ()
		{
			switch (state)
			{
			/* Connect kindle to PC */
			case 0:
				textview3.Buffer.Text = "How to put Kindle to fastboot mode:\n\n" +
					"-  Connect Kindle to USB\n" +
					"-  Open Kindle root directory\n" +
					"-  Rename file called 'DONT_HALT_ON_REPAIR' to\n    'ENABLE_DIAGS'\n\nTo continue click 'Next step'.";

				// Each picture step repeats this pattern: choose the path separator by OS, load
				// the file into pic, then copy its Pixbuf to image2.
				if (Regex.IsMatch (os, "Windows"))
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + @"\lib\pics\1.jpg";
				}
				else
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + "/lib/pics/1.jpg";
				}
				image2.Pixbuf = pic.Pixbuf;
				break;
			
			/* Disconnect kindle from PC and restart it */
			case 1:
				textview3.Buffer.Text = "-  Disconnect Kindle from USB\n" +
										"-  Get the Kindle\n" +
										"-  Open 'Menu'\n" +
										"-  Go to 'Settings'\n" +
										"-  Open 'Menu' again\n" +
										"-  Select 'Restart'";

				if (Regex.IsMatch (os, "Windows"))
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + @"\lib\pics\2.jpg";
				}
				else
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + "/lib/pics/2.jpg";
				}
				image2.Pixbuf = pic.Pixbuf;
				break;
			
			/* Restart kindle and push button sequence for various os */
			case 2:
				textview3.Buffer.Text = "-  Select: 'D) Exit, Reboot or Disable Diags'\n" +
										"-  Then: 'F) Fastboot Bundle Install'\n\n" +
										"-  Press left arrow on fiveway button.\n" +
										"   (On Kindle touch select 'Q)' option)";
	
				if (Regex.IsMatch (os, "Windows"))
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + @"\lib\pics\3.jpg";
				}
				else
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + "/lib/pics/3.jpg";
				}
				image2.Pixbuf = pic.Pixbuf;
				break;
			
			/* End info */
			case 3:
				textview3.Buffer.Text = "Now Kindle should be in fastboot mode.\n\nIf you have some troubles with this procedure," +
										"\nfollow this link for alternative way" +
										"\n(so far for Windows only):" +
										"\nhttp://bit.ly/LQDCk0\n\n" +
										"If you are running Windows, click 'Next step' button." +
										"\nOtherwise you can close this window and start work" +
										"\nwith fastboot.";
		
				// Arriving at step 3 from step 4 with Previous hides the driver controls again on
				// Windows.
				if (Regex.IsMatch (os, "Windows"))
				{
					frame1.Visible = false;
					BtnK4Driver.Visible = false;
					BtnKTDriver.Visible = false;
				}

				// Steps 3 and 4 have no picture, so setting image2's Pixbuf to null blanks the
				// image area.
				pic.File = "";
				image2.Pixbuf = null;
				break;
			
			/* Install driver for Windows */
			case 4:
				textview3.Buffer.Text = "On Windows is needed to" +
										"\ninstall USB driver.\n" +
										"\n-  Be sure you have Kindle connected to computer " + 
										"\n   in fastboot mode and then click " +
										"\n   'Install driver for K4' button or" +
										"\n   'Install driver for KT' button,"+
										"\n   according to your Kindle type.\n" +
										"\nAfter this, Kindle drivers should install automatically.";
				
				// The driver buttons are shown only on Windows, because the installer is a native
				// Windows library.
				if (Regex.IsMatch (os, "Windows"))
				{
					frame1.Visible = true;
					BtnK4Driver.Visible = true;
					BtnKTDriver.Visible = true;
				}
				// Resets the Next button's label to "Next step" whenever this page is shown.
				BtnNext.Label = "Next step";

				pic.File = "";
				image2.Pixbuf = null;
				break;
				
			/* Final info */
			case 5:
				textview3.Buffer.Text = "Now you can close this window and start work " +
										"\nwith fastboot.";
				
				if (Regex.IsMatch (os, "Windows"))
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + @"\lib\pics\5.jpg";
				}
				else
				{
					pic.File = System.IO.Directory.GetCurrentDirectory () + "/lib/pics/5.jpg";
				}
				image2.Pixbuf = pic.Pixbuf;
				break;
			}
		}

		protected void OnDeleteEvent (object o, Gtk.DeleteEventArgs args)
		{
			// Setting RetVal to true stops the default destroy. Closing from the title bar
			// therefore only hides the window, and the instance keeps its current step.
			args.RetVal = true;
			this.Hide ();
		}

		/// <summary>
		/// Given to the error dialog as its button handler. It hides the dialog and re-enables this
		/// window, which ShowError disabled.
		/// </summary>
		protected void ErrorHide (object sender, System.EventArgs e)
		{
			win.ErrorD.Hide ();
			this.Sensitive = true;
		}

		/// <summary>
		/// Native import from libusb0.dll. It takes the full path of an .inf file and returns an
		/// int, which ShowError treats as success only when it is 0.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("libusb0.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public static extern int usb_install_driver_np (string inf_file);

		/// <summary>
		/// A return of 0 shows a success message. Any other value shows a failure message and
		/// replaces the instruction text with the manual-install path. In both cases the dialog's
		/// button is pointed at ErrorHide and this window is made insensitive, so the user has to
		/// dismiss the dialog before carrying on.
		/// </summary>
		private void ShowError (int ret)
		{
			switch (ret)
			{
			case 0:
				win.ErrorD.SetErrorText ("USB driver has been installed successfully.");
				win.ErrorD.SetButtonEvent (ErrorHide);
				this.Sensitive = false;
				win.ErrorD.Show ();
				break;
				
			default:
				win.ErrorD.SetErrorText ("USB driver install failed. See instruction box for more information.");
				win.ErrorD.SetButtonEvent (ErrorHide);
				this.Sensitive = false;
				win.ErrorD.Show ();
				// This replaces the step 4 instructions until Fsm next redraws the page.
				textview3.Buffer.Text = "\nIf you have 64-bit Windows, please install" +
										"\ndrivers manually from:" +
										"\n" + Directory.GetCurrentDirectory () + @"\lib\drivers\Kx\Kindle.inf";
				break;
			}
		}

		protected void OnBtnDriverK4Clicked (object sender, System.EventArgs e)
		{
			int ret;
			
			// Uses a backslash path under the working directory's lib\drivers\K4 folder, so it
			// only resolves on Windows.
			ret = usb_install_driver_np (Directory.GetCurrentDirectory () + @"\lib\drivers\K4\Kindle.inf");

			this.ShowError (ret);
		}
		
		
		protected void OnBtnDriverKTClicked (object sender, System.EventArgs e)
		{
			int ret;
			
			// Same as the K4 handler, but uses the KT driver folder.
			ret = usb_install_driver_np (Directory.GetCurrentDirectory () + @"\lib\drivers\KT\Kindle.inf");
			
			this.ShowError (ret);
		}

		protected virtual void Build ()
		{
			// Builds the window like this: hbox1 > vbox2 > hbox2, with image2 (300x400) on the
			// left and vbox5 on the right. Inside vbox5, the scrolled text view sits above a row
			// that holds the Previous button plus a spacer, and a column with the Next button and
			// the "Problem solving" frame around the two driver buttons.
			Stetic.Gui.Initialize (this);

			this.Name = "FastbootGUI.HelpWindow";
			this.Title = Mono.Unix.Catalog.GetString ("Help contents");
			this.WindowPosition = Gtk.WindowPosition.Center;

			this.hbox1 = new Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;

			this.vbox2 = new Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;

			this.hbox2 = new Gtk.HBox ();
			this.hbox2.Name = "hbox2";
			this.hbox2.Spacing = 6;

			this.image2 = new Gtk.Image ();
			this.image2.WidthRequest = 300;
			this.image2.HeightRequest = 400;
			this.image2.Name = "image2";
			this.hbox2.Add (this.image2);
			// Expand and Fill are false, so the image keeps its requested size instead of
			// stretching with the box. Most children below are packed the same way.
			Gtk.Box.BoxChild imageChild = (Gtk.Box.BoxChild)this.hbox2 [this.image2];
			imageChild.Position = 0;
			imageChild.Expand = false;
			imageChild.Fill = false;

			this.vbox5 = new Gtk.VBox ();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;

			this.GtkScrolledWindow = new Gtk.ScrolledWindow ();
			this.GtkScrolledWindow.Name = "GtkScrolledWindow";
			this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;

			this.textview3 = new Gtk.TextView ();
			// Initial step 0 text, shown before any call to Fsm. It matches Fsm case 0 except for
			// the quote style around "Next step".
			this.textview3.Buffer.Text = "How to put Kindle to fastboot mode:\n\n" +
				"-  Connect Kindle to USB\n" +
				"-  Open Kindle root directory\n" +
				"-  Rename file called 'DONT_HALT_ON_REPAIR' to\n    'ENABLE_DIAGS'\n\nTo continue click \"Next step\".";
			this.textview3.CanFocus = true;
			this.textview3.Name = "textview3";
			// Read-only with no visible cursor, so only code changes the instructions.
			this.textview3.Editable = false;
			this.textview3.CursorVisible = false;
			this.GtkScrolledWindow.Add (this.textview3);
			this.vbox5.Add (this.GtkScrolledWindow);
			Gtk.Box.BoxChild scrolledChild = (Gtk.Box.BoxChild)this.vbox5 [this.GtkScrolledWindow];
			scrolledChild.Position = 0;

			this.hbox3 = new Gtk.HBox ();
			this.hbox3.Name = "hbox3";
			this.hbox3.Spacing = 6;

			this.vbox6 = new Gtk.VBox ();
			this.vbox6.Name = "vbox6";
			this.vbox6.Spacing = 6;

			this.BtnPrev = new Gtk.Button ();
			this.BtnPrev.WidthRequest = 150;
			this.BtnPrev.CanFocus = true;
			this.BtnPrev.Name = "BtnPrev";
			this.BtnPrev.UseUnderline = true;
			this.BtnPrev.Label = Mono.Unix.Catalog.GetString ("Previous step");
			this.vbox6.Add (this.BtnPrev);
			Gtk.Box.BoxChild prevChild = (Gtk.Box.BoxChild)this.vbox6 [this.BtnPrev];
			prevChild.Position = 0;
			prevChild.Expand = false;
			prevChild.Fill = false;

			this.fixed1 = new Gtk.Fixed ();
			// An empty Fixed of height 100, used as a spacer under the Previous button.
			this.fixed1.HeightRequest = 100;
			this.fixed1.Name = "fixed1";
			this.fixed1.HasWindow = false;
			this.vbox6.Add (this.fixed1);
			Gtk.Box.BoxChild fixedChild = (Gtk.Box.BoxChild)this.vbox6 [this.fixed1];
			fixedChild.Position = 1;
			fixedChild.Expand = false;
			fixedChild.Fill = false;

			this.hbox3.Add (this.vbox6);
			Gtk.Box.BoxChild vbox6Child = (Gtk.Box.BoxChild)this.hbox3 [this.vbox6];
			vbox6Child.Position = 0;
			vbox6Child.Expand = false;
			vbox6Child.Fill = false;

			this.vbox1 = new Gtk.VBox ();
			this.vbox1.Name = "vbox1";
			this.vbox1.Spacing = 6;

			this.BtnNext = new Gtk.Button ();
			this.BtnNext.WidthRequest = 200;
			this.BtnNext.CanFocus = true;
			this.BtnNext.Name = "BtnNext";
			this.BtnNext.UseUnderline = true;
			this.BtnNext.Label = Mono.Unix.Catalog.GetString ("Next step");
			this.vbox1.Add (this.BtnNext);
			Gtk.Box.BoxChild nextChild = (Gtk.Box.BoxChild)this.vbox1 [this.BtnNext];
			nextChild.Position = 0;
			nextChild.Expand = false;
			nextChild.Fill = false;

			this.frame1 = new Gtk.Frame ();
			this.frame1.Name = "frame1";
			this.frame1.ShadowType = Gtk.ShadowType.Out;

			// Alignment scales 1,1 so its contents fill the frame, with a 12-pixel left indent.
			this.GtkAlignment = new Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment.Name = "GtkAlignment";
			this.GtkAlignment.LeftPadding = ((uint)(12));

			this.vbox7 = new Gtk.VBox ();
			this.vbox7.Name = "vbox7";
			this.vbox7.Spacing = 6;

			this.vbox3 = new Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;

			this.BtnK4Driver = new Gtk.Button ();
			this.BtnK4Driver.WidthRequest = 150;
			this.BtnK4Driver.CanFocus = true;
			this.BtnK4Driver.Name = "BtnK4Driver";
			this.BtnK4Driver.UseUnderline = true;
			this.BtnK4Driver.Label = Mono.Unix.Catalog.GetString ("Install driver for K4");
			this.vbox3.Add (this.BtnK4Driver);
			Gtk.Box.BoxChild k4Child = (Gtk.Box.BoxChild)this.vbox3 [this.BtnK4Driver];
			k4Child.Position = 0;
			k4Child.Expand = false;
			k4Child.Fill = false;

			this.BtnKTDriver = new Gtk.Button ();
			this.BtnKTDriver.CanFocus = true;
			this.BtnKTDriver.Name = "BtnKTDriver";
			this.BtnKTDriver.UseUnderline = true;
			this.BtnKTDriver.Label = Mono.Unix.Catalog.GetString ("Install driver for KT");
			this.vbox3.Add (this.BtnKTDriver);
			Gtk.Box.BoxChild ktChild = (Gtk.Box.BoxChild)this.vbox3 [this.BtnKTDriver];
			ktChild.Position = 1;
			ktChild.Expand = false;
			ktChild.Fill = false;

			this.vbox7.Add (this.vbox3);
			Gtk.Box.BoxChild vbox3Child = (Gtk.Box.BoxChild)this.vbox7 [this.vbox3];
			vbox3Child.Position = 0;
			vbox3Child.Expand = false;
			vbox3Child.Fill = false;

			this.GtkAlignment.Add (this.vbox7);
			this.frame1.Add (this.GtkAlignment);

			this.GtkLabel5 = new Gtk.Label ();
			this.GtkLabel5.Name = "GtkLabel5";
			this.GtkLabel5.LabelProp = Mono.Unix.Catalog.GetString ("<b>Problem solving</b>");
			// UseMarkup makes the <b> tags render as bold instead of showing as literal text.
			this.GtkLabel5.UseMarkup = true;
			this.frame1.LabelWidget = this.GtkLabel5;

			this.vbox1.Add (this.frame1);
			Gtk.Box.BoxChild frameChild = (Gtk.Box.BoxChild)this.vbox1 [this.frame1];
			frameChild.Position = 1;
			frameChild.Expand = false;
			frameChild.Fill = false;

			this.hbox3.Add (this.vbox1);
			Gtk.Box.BoxChild vbox1Child = (Gtk.Box.BoxChild)this.hbox3 [this.vbox1];
			vbox1Child.Position = 1;
			vbox1Child.Expand = false;
			vbox1Child.Fill = false;

			this.vbox5.Add (this.hbox3);
			Gtk.Box.BoxChild hbox3Child = (Gtk.Box.BoxChild)this.vbox5 [this.hbox3];
			hbox3Child.Position = 1;
			hbox3Child.Expand = false;
			hbox3Child.Fill = false;

			this.hbox2.Add (this.vbox5);
			Gtk.Box.BoxChild vbox5Child = (Gtk.Box.BoxChild)this.hbox2 [this.vbox5];
			vbox5Child.Position = 1;
			vbox5Child.Expand = false;
			vbox5Child.Fill = false;

			this.vbox2.Add (this.hbox2);
			Gtk.Box.BoxChild hbox2Child = (Gtk.Box.BoxChild)this.vbox2 [this.hbox2];
			hbox2Child.Position = 0;
			hbox2Child.Expand = false;
			hbox2Child.Fill = false;

			this.hbox1.Add (this.vbox2);
			Gtk.Box.BoxChild vbox2Child = (Gtk.Box.BoxChild)this.hbox1 [this.vbox2];
			vbox2Child.Position = 0;
			vbox2Child.Expand = false;
			vbox2Child.Fill = false;

			this.Add (this.hbox1);
			// ShowAll makes every child visible, including frame1.
			if ((this.Child != null))
			{
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 668;
			this.DefaultHeight = 434;
			// Hides the driver frame again after ShowAll. The window itself stays hidden until the
			// caller shows it.
			this.frame1.Hide ();
			this.Hide ();

			// Handlers are attached only after every widget exists.
			this.DeleteEvent += new Gtk.DeleteEventHandler (this.OnDeleteEvent);
			this.BtnPrev.Clicked += new System.EventHandler (this.OnBtnPrevClicked);
			this.BtnNext.Clicked += new System.EventHandler (this.OnBtnNextClicked);
			this.BtnK4Driver.Clicked += new System.EventHandler (this.OnBtnDriverK4Clicked);
			this.BtnKTDriver.Clicked += new System.EventHandler (this.OnBtnDriverKTClicked);
		}
	}
}
