/*
 * Builds the main GTK window of a front end for a fastboot binary and runs a queue of fastboot
 * tasks on a background thread. The buttons append getvar, setvar, flash and reboot rows to the
 * Tasks list store, each row holding a command word and its argument text. Execute all starts
 * StartProcess directly, or, on Unix with no stored password, shows the password dialog instead.
 * StartProcess repeatedly takes row 0 and runs lib/fastboot (or lib/run.sh when a password is
 * stored) with that row as arguments. It rewrites the first stderr line into a readable log entry
 * and removes the row, while StartPulser animates the progress bar. Every widget change from the
 * worker is posted with Gtk.Application.Invoke and awaited through one ManualResetEvent, so the
 * worker and the GUI thread take turns.
 */
using System;
using System.IO;
using Gtk;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace FastbootGUI
{
	/// <summary>
	/// Holds every widget as a field filled by Build. The constructor shows the window only when
	/// the helper files it needs exist under lib relative to the working directory.
	/// </summary>
	public class MainWindow: Gtk.Window
	{
		/// <summary>
		/// Largest image the flash task accepts, in bytes: 67108864 = 64 × 1024 × 1024, so 64 MiB.
		/// A file of exactly this size is still accepted because the check is strictly
		/// greater-than.
		/// </summary>
		public const int MAX_FILESIZE = 67108864;
		/// <summary>
		/// One error dialog reused for every message: callers set the text, optionally attach a
		/// button handler, then show it.
		/// </summary>
		public ErrorDialog ErrorD;
		/// <summary>
		/// Shown by OnBtnExecAllClicked instead of starting the worker when running on Unix and
		/// pass is still empty.
		/// </summary>
		private PasswordDialog Password;
		private AboutWindow About;
		private HelpWindow Help;
		private Gtk.UIManager UIManager;
		private Gtk.Action HelpAction;
		private Gtk.Action ContentsAction;
		private Gtk.Action AboutAction;
		private Gtk.VBox vbox1;
		private Gtk.MenuBar menubar1;
		private Gtk.HBox hbox7;
		private Gtk.VBox vbox4;
		private Gtk.VBox vbox3;
		private Gtk.VBox vbox13;
		private Gtk.Label label4;
		private Gtk.ScrolledWindow GtkScrolledWindow;
		/// <summary>
		/// Read-only log. StartProcess appends to its buffer through a single text iterator
		/// captured at the start of a run.
		/// </summary>
		private Gtk.TextView Log;
		private Gtk.VBox vbox5;
		private Gtk.VBox vbox10;
		private Gtk.Label label5;
		private Gtk.ScrolledWindow GtkScrolledWindow1;
		/// <summary>
		/// Task queue view over a two-column ListStore of command word and argument text.
		/// StartProcess consumes it from the top row down.
		/// </summary>
		private Gtk.TreeView Tasks;
		private Gtk.Button btnDeleteItem;
		private Gtk.VBox vbox6;
		private Gtk.VBox vbox7;
		private Gtk.Label label1;
		private Gtk.ComboBox combGetVarMode;
		private Gtk.VBox vbox8;
		private Gtk.Label label2;
		private Gtk.ComboBox combSetVarMode;
		private Gtk.VBox vbox9;
		private Gtk.VBox vbox14;
		private Gtk.ComboBox combSetVarProp;
		private Gtk.Label label3;
		private Gtk.ComboBox combFlashMode;
		private Gtk.VBox vbox11;
		private Gtk.VBox vbox12;
		private Gtk.Label label6;
		private Gtk.HBox hbox9;
		private Gtk.FileChooserButton fileFlashChooser;
		private Gtk.VBox vbox16;
		private Gtk.Label label7;
		private Gtk.Button btnAddGetVar;
		private Gtk.Button btnAddSetVar;
		private Gtk.VBox vbox2;
		private Gtk.VBox vbox17;
		private Gtk.Button btnAddFlash;
		private Gtk.Button btnAddReboot;
		/// <summary>
		/// Pulsed every 100 ms by StartPulser while tasks run, and reset to zero afterwards.
		/// </summary>
		private Gtk.ProgressBar progressbar;
		private Gtk.VBox vbox15;
		private Gtk.Button btnExecAll;
		/// <summary>
		/// Its ToString text is matched against ^Unix to turn on the Unix-only run.sh check and the
		/// password prompt.
		/// </summary>
		public OperatingSystem osInfo = System.Environment.OSVersion;
		
		public MainWindow (): base (Gtk.WindowType.Toplevel)
		{
			// Build must run first because it creates Tasks and every other widget the following
			// lines touch.
			Build ();
			
			// Column 0 shows the task type and column 1 its options. Both read the string columns
			// of the ListStore set below, which AddTask and StartProcess index the same way.
			Tasks.AppendColumn("Type of task", new Gtk.CellRendererText(), "text", 0);
			Tasks.AppendColumn("Options", new Gtk.CellRendererText(), "text", 1);
			Tasks.Model = new Gtk.ListStore(typeof(string), typeof (string));
			
			// The dialogs are created once here and reused for the window's lifetime. Help
			// receives the OS version text.
			Password = new PasswordDialog (this);
			ErrorD = new ErrorDialog (this);
			About = new AboutWindow ();
			Help = new HelpWindow (osInfo.ToString(), this);
			
			// Build has already hidden the window, and it stays hidden unless every file check
			// below passes. On failure only the error dialog appears, and its button ends the
			// process with exit code 1 through ExitAll.
			this.Hide ();
			if (!File.Exists ("lib/fastboot")) {
				ErrorD.SetErrorText ("Fastboot binary hasn't been found.");
				ErrorD.SetButtonEvent (new EventHandler (ExitAll));
				ErrorD.ActivateFocus ();
				ErrorD.Show ();
			} else {
				// The run.sh wrapper is required only on Unix, where StartProcess switches to it
				// whenever a password is stored.
				if (Regex.IsMatch (osInfo.ToString(), "^Unix")){
					if (!File.Exists ("lib/run.sh")) {
						ErrorD.SetErrorText ("File \"run.sh\" hasn't been found.");
						ErrorD.SetButtonEvent (new EventHandler (ExitAll));
						ErrorD.ActivateFocus ();
						ErrorD.Show ();
					} else this.Show ();
				} else this.Show ();
			}
		}

		/// <summary>
		/// Password typed by the user; empty means none. StartProcess writes it to the child's
		/// stdin and clears it when the output contains Sorry, so the next run prompts again.
		/// </summary>
		public static string pass = "";
		/// <summary>
		/// Swapped in as the DeleteEvent handler during a run. Setting RetVal to true marks the
		/// event as handled, so the window stays open.
		/// </summary>
		protected void NoCloseEvent (object sender, DeleteEventArgs a){
			a.RetVal = true;
		}
		
		
		/// <summary>
		/// Normal close handler: destroys the owned dialogs and this window, then leaves the GTK
		/// main loop.
		/// </summary>
		protected void OnDeleteEvent (object sender, DeleteEventArgs a)
		{
			ErrorD.Destroy ();
			Password.Destroy ();
			About.Destroy ();
			this.Destroy ();
			Gtk.Application.Quit ();
		}
		
		/// <summary>
		/// Appends one row whose second column is Var and File joined by a space. For example
		/// ("setvar", "bootmode", "diags") gives "bootmode diags", a getvar row gets a trailing
		/// space such as "bootmode ", and a reboot row gets a lone space. The return value is
		/// always 0.
		/// </summary>
		private int AddTask (string TaskType, string Var = "", string File = ""){
			((Gtk.ListStore)Tasks.Model).AppendValues (TaskType, (Var + " " + File));
			return 0;
		}
		
		/// <summary>
		/// Ends the process with exit code 1. It is attached to the error dialog when a required
		/// file is missing.
		/// </summary>
		public void ExitAll (object sender, EventArgs a){
			System.Environment.Exit (1);
		}
		
		protected void OnBtnAddGetVarClicked (object sender, EventArgs e)
		{
			// Queues the variable name picked in the combo, with no file part.
			AddTask("getvar", combGetVarMode.ActiveText);
		}
		
		protected void OnBtnAddSetVarClicked (object sender, EventArgs e)
		{
			// Queues the variable and the value to set, both taken from combos.
			AddTask("setvar", combSetVarMode.ActiveText, combSetVarProp.ActiveText);
		}
		
		protected void OnBtnAddFlashClicked (object sender, EventArgs e)
		{
			// String.Compare orders null before any string, so only a non-empty filename passes. A
			// null or empty name falls through to the select-a-file message.
			if (String.Compare (fileFlashChooser.Filename, "") > 0) {
				FileInfo fileInfo = new FileInfo (fileFlashChooser.Filename);
				// Files over MAX_FILESIZE are refused and nothing is queued. Otherwise the path is
				// wrapped in double quotes, so a path with spaces stays one argument when the row
				// becomes the fastboot command line.
				if (fileInfo.Length > MAX_FILESIZE) {
					ErrorD.SetErrorText ("Too big file.");
					ErrorD.ActivateFocus ();
					ErrorD.Show ();
				} else AddTask("flash", combFlashMode.ActiveText, "\"" + fileFlashChooser.Filename + "\"");
			} else {
				ErrorD.SetErrorText ("First select a file to flash.");
				ErrorD.Show ();
			}
		}

		protected void OnBtnDeleteItemClicked (object sender, EventArgs e)
		{
			// Removes the selected row, then selects whichever row now has the same path string.
			// For example, deleting path "2" selects the row that moved up from "3".
			TreeSelection selection = Tasks.Selection;
			TreeModel model;
			TreeIter iter;
			selection.GetSelected (out model, out iter);
			string delPath = Tasks.Model.GetStringFromIter (iter);
			((Gtk.ListStore)Tasks.Model).Remove (ref iter);
			Tasks.Model.GetIterFromString (out iter, delPath);
			selection.SelectIter(iter);
		}

		/// <summary>
		/// Wired to the file chooser in Build but does nothing. The filename is read only when the
		/// flash button is pressed.
		/// </summary>
		protected void OnFileFlashChooserSelectionChanged (object sender, EventArgs e)
		{
		}

		protected void OnBtnAddRebootClicked (object sender, EventArgs e)
		{
			AddTask("reboot");
		}

		protected void OnBtnExecAllClicked (object sender, EventArgs e)
		{
			TreeIter iter;
			try {
				// On an empty model GetIterFirst leaves an iterator whose Stamp is 0. So an empty
				// queue, or any exception here, returns without starting anything.
				Tasks.Model.GetIterFirst (out iter);
				if (iter.Stamp == 0) return;
			} catch {
				return;
			}
			// On Unix a password is needed first; with none stored, only the password dialog is
			// shown. Otherwise StartProcess runs on its own thread, leaving the GUI thread free to
			// run the Invoke delegates that the worker waits on.
			if (Regex.IsMatch (osInfo.ToString (), "^Unix") && String.Compare (pass, "") == 0) {
				Password.ShowAll ();
			} else {
				Thread thread = new Thread (new ThreadStart (StartProcess));
				thread.Start ();
			}
		}
		
		/// <summary>
		/// Public entry that starts the same worker thread as the Execute all button, without the
		/// empty-queue and password checks.
		/// </summary>
		public void StartProcessEx (){
		Thread thread = new Thread (new ThreadStart (StartProcess));
				thread.Start ();
		}
		
		/// <summary>
		/// Runs on its own thread until aborted. Each pass busy-waits until GTK reports no pending
		/// events, posts one Pulse to the GUI thread and sleeps 100 ms.
		/// </summary>
		public void StartPulser (){
			while (true) {
				try {
					while (Gtk.Application.EventsPending ());
					Gtk.Application.Invoke (delegate {
						progressbar.Pulse ();
					});
					Thread.Sleep (100);
				} catch {
					while (Gtk.Application.EventsPending ());
					// Reached when StartProcess aborts this thread. The posted action puts the bar
					// back at zero before the loop exits.
					Gtk.Application.Invoke (delegate {
						progressbar.Fraction = 0;
					});
					break;
				}
			}
		}
		
		public struct ThreadParams {
			public string task;
			public string opt;
		}
		
		/// <summary>
		/// Worker that drains the task queue. Each GUI access is an Invoke delegate that ends by
		/// setting reset, and the worker waits on reset and then resets it. Every such block
		/// therefore completes on the GUI thread before the worker goes on, and the single event is
		/// reused for every handshake.
		/// </summary>
		public void StartProcess (){
			string opt = "";
			TreeIter iter = TreeIter.Zero;
			string task = "";
			Thread pulser = new Thread( new ThreadStart(StartPulser));
			pulser.Start();
			// Held inside every GUI-thread block and around the stderr read below.
			object dispLock = new object();
			ManualResetEvent reset = new ManualResetEvent (false);
			// Set to the log's end on the GUI thread. Insert takes it by ref and moves it past the
			// inserted text, so later entries follow earlier ones.
			Gtk.TextIter mIter = Gtk.TextIter.Zero;
			Gtk.Application.Invoke( delegate {
				lock (dispLock){
					mIter = Log.Buffer.EndIter;
					btnExecAll.Sensitive = false;
					btnDeleteItem.Sensitive = false;
					btnAddSetVar.Sensitive = false;
					btnAddGetVar.Sensitive = false;
					btnAddReboot.Sensitive = false;
					btnAddFlash.Sensitive = false;
					menubar1.Sensitive = false;
					// Swapping NoCloseEvent in for OnDeleteEvent keeps the window from being
					// closed while tasks run. The swap is reversed after the loop.
					this.DeleteEvent += new DeleteEventHandler (NoCloseEvent);
					this.DeleteEvent -= new DeleteEventHandler (OnDeleteEvent);
					reset.Set();
				}
			});
			// Nothing below runs until the controls are disabled and the log iterator is set.
			reset.WaitOne();
			reset.Reset();
			
			Process proc = new Process();
			// The first character is upper-cased. A working directory of c:\tools gives
			// C:\tools\lib\fastboot, while a path starting with / is unchanged.
			proc.StartInfo.FileName = Directory.GetCurrentDirectory() + "\\lib\\fastboot";
			proc.StartInfo.FileName = Char.ToUpper (proc.StartInfo.FileName[0]) + proc.StartInfo.FileName.Substring (1);
			// Shell execution is off so that stdin and stderr can be redirected. The password goes
			// in through stdin and the result is read from stderr; stdout is not captured.
			proc.StartInfo.UseShellExecute = false;
			proc.StartInfo.RedirectStandardError = true;
			proc.StartInfo.RedirectStandardInput = true;
			proc.StartInfo.RedirectStandardOutput = false;
			proc.StartInfo.CreateNoWindow = true;
			proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
			proc.StartInfo.WorkingDirectory = Char.ToUpper (proc.StartInfo.WorkingDirectory[0]) + proc.StartInfo.WorkingDirectory.Substring (1);
			// With a stored password the wrapper lib/run.sh is launched instead, with the same
			// arguments.
			if (String.Compare (pass, "") != 0) {
				proc.StartInfo.FileName = Directory.GetCurrentDirectory() + "/lib/run.sh";
			}	
			// i stays 0 throughout. Each finished row is removed, so row "0" is always the next
			// task, and dragging rows in the reorderable view changes the execution order.
			int i = 0;
			
			Gtk.Application.Invoke( delegate {
				lock (dispLock){
					Tasks.Model.GetIterFromString (out iter, i.ToString());			
					// If there is no row 0, reading it throws, task becomes empty and the loop
					// below never runs.
					try {
						task = Tasks.Model.GetValue (iter, 0).ToString();
					opt = Tasks.Model.GetValue (iter, 1).ToString ();
					} catch {
						task = "";
						opt = "";
					}
					reset.Set();
				}
			});
			reset.WaitOne();
			reset.Reset();
			// An empty task string is the stop condition. It is set once no row is left in the
			// queue.
			while (String.Compare (task, "") != 0) {
				proc.StartInfo.Arguments = "";
				// Arguments are the command word plus the row's option text. A getvar row with
				// "bootmode " gives "getvar bootmode ", and a flash row gives flash diags followed
				// by the quoted path.
				proc.StartInfo.Arguments += task + " " + opt;
				bool status = false;
				try {
					// Closing stdin after the optional password line gives the child end of input.
					// If starting fails, the exception message is logged and the run ends.
					status = proc.Start();
					if (String.Compare (pass, "") != 0) proc.StandardInput.WriteLine (pass);
					proc.StandardInput.Close ();
				} catch (Exception e) {
					Gtk.Application.Invoke( delegate {
						lock (dispLock){
							Log.Buffer.Insert (ref mIter, "Fastboot couldn't be started: " + e.Message + Environment.NewLine);
							reset.Set();
						}
					});
					reset.WaitOne();
					reset.Reset();
					break;
				}
				if (status) {			
					// Only the first stderr line is read, after the process exits. If there was
					// none it is null, Regex.IsMatch throws, and the catch below logs the
					// no-device message.
					proc.WaitForExit();
					string displayText;
					lock (dispLock){
						displayText = proc.StandardError.ReadLine();
					}
					try {
						// This text in the first line means no device answered. The run stops and
						// the row stays queued.
						if (Regex.IsMatch (displayText, "< waiting for device >")) {
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, "No Kindle in fastboot has been found." + Environment.NewLine + "Please refer to Help." + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
							break;
						}
						// Sorry in the output is treated as a rejected password. pass is cleared
						// so the next Execute all on Unix asks again, and the run stops with the
						// row still queued.
						if (Regex.IsMatch (displayText, "Sorry")) {
							displayText = "Wrong root password has been inserted.";
							pass = "";
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
							break;
						}
						// The option loses its spaces ("bootmode " becomes "bootmode"), everything
						// up to "bootmode:" is cut from the line, and the name is capitalised. A
						// line ending in "bootmode: main" is therefore logged as "Bootmode:
						// main". An empty option makes opt[0] throw and lands in the catch.
						if (Regex.IsMatch (task, "getvar")){
							opt = Regex.Replace (opt, " ", "");
							displayText = Regex.Replace (displayText, "^.*" + opt + ":", "");
							opt = Char.ToUpper (opt[0]) + opt.Substring (1);
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, opt + ": " + displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
						}
						// The line is trimmed and reworded step by step. For a line such as "...
						// setting 'bootmode' to 'diags'...", cutting through "setting " gives
						// "'bootmode' to 'diags'...". Dropping quotes and colons gives "bootmode
						// to diags...", capitalising and rewording gives "Bootmode has been set to
						// diags...", and removing the ellipsis logs "Bootmode has been set to
						// diags".
						if (Regex.IsMatch (task, "setvar")){
							displayText = Regex.Replace (displayText, "^.*setting ", "");
							displayText = Regex.Replace (displayText, ":", "");
							displayText = Regex.Replace (displayText, "'", "");
							displayText = Char.ToUpper (displayText[0]) + displayText.Substring (1);
							displayText = Regex.Replace(displayText, "to", "has been set to");
							displayText = Regex.Replace (displayText, @"\.\.\.", "");
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
						}
						// A flash produces two logged lines. The first has everything up to
						// downloading replaced by Flashing and its quotes and ellipses removed.
						// The second is read only after that; for example "OKAY [2.5s]" becomes
						// "Flashing finished in: 2.5s". A missing second line throws and ends in
						// the catch.
						if (Regex.IsMatch (task, "flash")){
							displayText = Regex.Replace (displayText, "^.*downloading", "Flashing");
							displayText = Regex.Replace (displayText, "'", "");
							displayText = Regex.Replace (displayText, @"\.\.\.", "");
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
							displayText = proc.StandardError.ReadLine();
							displayText = Regex.Replace (displayText, "OKAY", "Flashing finished in:");
							displayText = Regex.Replace (displayText, @"\[", "");
							displayText = Regex.Replace (displayText, @"\]", "");
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
						}
						// The line is cut to start at Rebooting, then gets the same colon, quote,
						// capitalising, "to" and ellipsis replacements as a setvar line.
						if (Regex.IsMatch (task, "reboot")){
							displayText = Regex.Replace (displayText, "^.*rebooting", "Rebooting");
							displayText = Regex.Replace (displayText, ":", "");
							displayText = Regex.Replace(displayText, "'", "");
							displayText = Char.ToUpper (displayText[0]) + displayText.Substring (1);
							displayText = Regex.Replace(displayText, "to", "has been set to");
							displayText = Regex.Replace (displayText, @"\.\.\.", "");
							while (Gtk.Application.EventsPending ());
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									Log.Buffer.Insert (ref mIter, displayText + Environment.NewLine);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
						}
						while (Gtk.Application.EventsPending ());
							// Once a result has been logged, the processed row is removed so the
							// next task becomes row 0.
							Gtk.Application.Invoke( delegate {
								lock (dispLock){
									((Gtk.ListStore)Tasks.Model).Remove(ref iter);
									reset.Set();
								}
							});
							reset.WaitOne();
							reset.Reset();
			} catch {
				while (Gtk.Application.EventsPending ());
					// Any exception while reading or rewriting the output, such as a null line or
					// indexing an empty string, is reported as no device found and ends the run.
					Gtk.Application.Invoke( delegate {
						lock (dispLock){
							Log.Buffer.Insert (ref mIter, "No Kindle in fastboot has been found." + Environment.NewLine + "Please refer to Help." + Environment.NewLine);
							reset.Set();
						}
					});
					reset.WaitOne();
					reset.Reset();
					break;
					}
				}
				Gtk.Application.Invoke( delegate {
					lock (dispLock){
						// Row 0 is re-read on the GUI thread. A Stamp of 0 afterwards means the
						// queue is empty.
						Tasks.Model.GetIterFromString (out iter, i.ToString());
						reset.Set();
					}
				});
				reset.WaitOne();
				reset.Reset();
				proc.StartInfo.Arguments = "";
				// When a row exists, its columns become the next task and options; otherwise task
				// is emptied and the loop ends.
				if (iter.Stamp != 0){
					while (Gtk.Application.EventsPending ());
					Gtk.Application.Invoke( delegate {
						lock (dispLock){
							try {
								task = Tasks.Model.GetValue (iter, 0).ToString();
								opt = Tasks.Model.GetValue (iter, 1).ToString ();
								reset.Set();
							} catch (Exception e){
								e.ToString();
							}
						}
					});
					reset.WaitOne();
					reset.Reset();
				} else task = "";
			}
			// Aborting the pulser triggers its catch, which posts the bar reset. The busy loop
			// waits until that thread is gone before the final restore is posted.
			pulser.Abort();
			while (pulser.IsAlive);
			while (Gtk.Application.EventsPending ());
				Gtk.Application.Invoke( delegate {
					lock (dispLock){
						// Re-enables the controls disabled at the start, makes the progress bar
						// insensitive and reinstates the normal close handler.
						progressbar.Fraction = 0;
						progressbar.Sensitive = false;
						btnExecAll.Sensitive = true;
						btnDeleteItem.Sensitive = true;
						btnAddSetVar.Sensitive = true;
						btnAddGetVar.Sensitive = true;
						btnAddReboot.Sensitive = true;
						btnAddFlash.Sensitive = true;
						menubar1.Sensitive = true;
						this.DeleteEvent -= new DeleteEventHandler (NoCloseEvent);
						this.DeleteEvent += new DeleteEventHandler (OnDeleteEvent);
						reset.Set();
					}
				});
				reset.WaitOne();
				reset.Reset();
		}

		protected void OnAboutActionActivated (object sender, EventArgs e)
		{
			// Shows the About window built in the constructor; it is not recreated per click.
			About.Show ();
		}

		protected void OnContentsActionActivated (object sender, EventArgs e)
		{
			Help.Show ();
		}

		/// <summary>
		/// Builds the widget tree by hand. A Help menu generated from a UI-manager XML string sits
		/// on top, with a row below it: the log and task list on the left, and a chain of nested
		/// boxes holding the task controls on the right. It ends by hiding the window and wiring
		/// every event handler.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			UIManager = new Gtk.UIManager ();
			Gtk.ActionGroup actionGroup = new Gtk.ActionGroup ("Default");
			// HelpAction is the menu itself; ContentsAction and AboutAction are its items,
			// referenced by name in the XML below.
			HelpAction = new Gtk.Action ("HelpAction", Mono.Unix.Catalog.GetString ("Help"), null, null);
			HelpAction.ShortLabel = Mono.Unix.Catalog.GetString ("Help");
			actionGroup.Add (HelpAction, null);
			ContentsAction = new Gtk.Action ("ContentsAction", Mono.Unix.Catalog.GetString ("Contents..."), null, null);
			ContentsAction.ShortLabel = Mono.Unix.Catalog.GetString ("Instructions what to do...");
			actionGroup.Add (ContentsAction, null);
			AboutAction = new Gtk.Action ("AboutAction", Mono.Unix.Catalog.GetString ("About..."), null, null);
			AboutAction.ShortLabel = Mono.Unix.Catalog.GetString ("About...");
			actionGroup.Add (AboutAction, null);
			UIManager.InsertActionGroup (actionGroup, 0);
			this.AddAccelGroup (UIManager.AccelGroup);
			this.Name = "FastbootGUI.MainWindow";
			this.Title = Mono.Unix.Catalog.GetString ("Fastboot GUI");
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;
			
			vbox1 = new Gtk.VBox ();
			vbox1.Name = "vbox1";
			vbox1.Spacing = 6;
			// The names in this XML must match the action names above and the /menubar1 path
			// passed to GetWidget.
			UIManager.AddUiFromString ("<ui><menubar name='menubar1'><menu name='HelpAction' action='HelpAction'><menuitem name='ContentsAction' action='ContentsAction'/><menuitem name='AboutAction' action='AboutAction'/></menu></menubar></ui>");
			menubar1 = (Gtk.MenuBar)UIManager.GetWidget ("/menubar1");
			menubar1.Name = "menubar1";
			vbox1.Add (menubar1);
			// Each child gets an explicit position, and most are kept from expanding, so spare
			// space goes to the scrolled log and task list.
			Gtk.Box.BoxChild menubar1Child = (Gtk.Box.BoxChild)vbox1 [menubar1];
			menubar1Child.Position = 0;
			menubar1Child.Expand = false;
			menubar1Child.Fill = false;
			
			hbox7 = new Gtk.HBox ();
			hbox7.WidthRequest = 600;
			hbox7.Name = "hbox7";
			hbox7.Spacing = 6;
			hbox7.BorderWidth = 6;
			
			vbox4 = new Gtk.VBox ();
			vbox4.Name = "vbox4";
			vbox4.Spacing = 6;
			
			vbox3 = new Gtk.VBox ();
			vbox3.Name = "vbox3";
			vbox3.Spacing = 6;
			
			vbox13 = new Gtk.VBox ();
			vbox13.Name = "vbox13";
			vbox13.Spacing = 6;
			
			label4 = new Gtk.Label ();
			label4.Name = "label4";
			label4.LabelProp = Mono.Unix.Catalog.GetString ("Log output:");
			vbox13.Add (label4);
			Gtk.Box.BoxChild label4Child = (Gtk.Box.BoxChild)vbox13 [label4];
			label4Child.Position = 0;
			label4Child.Expand = false;
			label4Child.Fill = false;
			vbox3.Add (vbox13);
			Gtk.Box.BoxChild vbox13Child = (Gtk.Box.BoxChild)vbox3 [vbox13];
			vbox13Child.Position = 0;
			vbox13Child.Expand = false;
			vbox13Child.Fill = false;
			
			GtkScrolledWindow = new Gtk.ScrolledWindow ();
			GtkScrolledWindow.Name = "GtkScrolledWindow";
			GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;
			Log = new Gtk.TextView ();
			Log.HeightRequest = 0;
			Log.CanFocus = true;
			Log.Name = "Log";
			Log.Editable = false;
			Log.CursorVisible = false;
			GtkScrolledWindow.Add (Log);
			vbox3.Add (GtkScrolledWindow);
			Gtk.Box.BoxChild scrolledChild = (Gtk.Box.BoxChild)vbox3 [GtkScrolledWindow];
			scrolledChild.Position = 1;
			vbox4.Add (vbox3);
			Gtk.Box.BoxChild vbox3Child = (Gtk.Box.BoxChild)vbox4 [vbox3];
			vbox3Child.Position = 0;
			
			vbox5 = new Gtk.VBox ();
			vbox5.Name = "vbox5";
			vbox5.Spacing = 6;
			
			vbox10 = new Gtk.VBox ();
			vbox10.Name = "vbox10";
			vbox10.Spacing = 6;
			
			label5 = new Gtk.Label ();
			label5.Name = "label5";
			label5.LabelProp = Mono.Unix.Catalog.GetString ("Tasks to execute:");
			vbox10.Add (label5);
			Gtk.Box.BoxChild label5Child = (Gtk.Box.BoxChild)vbox10 [label5];
			label5Child.Position = 0;
			label5Child.Expand = false;
			label5Child.Fill = false;
			
			GtkScrolledWindow1 = new Gtk.ScrolledWindow ();
			GtkScrolledWindow1.Name = "GtkScrolledWindow1";
			GtkScrolledWindow1.ShadowType = Gtk.ShadowType.In;
			Tasks = new Gtk.TreeView ();
			Tasks.CanFocus = true;
			Tasks.Name = "Tasks";
			// Rows can be dragged to reorder the queue, and StartProcess always takes the top row
			// next.
			Tasks.Reorderable = true;
			GtkScrolledWindow1.Add (Tasks);
			vbox10.Add (GtkScrolledWindow1);
			Gtk.Box.BoxChild scrolled1Child = (Gtk.Box.BoxChild)vbox10 [GtkScrolledWindow1];
			scrolled1Child.Position = 1;
			vbox5.Add (vbox10);
			Gtk.Box.BoxChild vbox10Child = (Gtk.Box.BoxChild)vbox5 [vbox10];
			vbox10Child.Position = 0;
			
			btnDeleteItem = new Gtk.Button ();
			btnDeleteItem.WidthRequest = 300;
			btnDeleteItem.CanFocus = true;
			btnDeleteItem.Name = "btnDeleteItem";
			btnDeleteItem.UseUnderline = true;
			btnDeleteItem.Label = Mono.Unix.Catalog.GetString ("Delete selected task");
			vbox5.Add (btnDeleteItem);
			Gtk.Box.BoxChild btnDeleteItemChild = (Gtk.Box.BoxChild)vbox5 [btnDeleteItem];
			btnDeleteItemChild.Position = 1;
			btnDeleteItemChild.Expand = false;
			btnDeleteItemChild.Fill = false;
			vbox4.Add (vbox5);
			Gtk.Box.BoxChild vbox5Child = (Gtk.Box.BoxChild)vbox4 [vbox5];
			vbox5Child.Position = 1;
			hbox7.Add (vbox4);
			Gtk.Box.BoxChild vbox4Child = (Gtk.Box.BoxChild)hbox7 [vbox4];
			vbox4Child.Position = 0;
			vbox4Child.Expand = false;
			vbox4Child.Fill = false;
			
			vbox6 = new Gtk.VBox ();
			vbox6.Name = "vbox6";
			vbox6.Spacing = 6;
			
			vbox7 = new Gtk.VBox ();
			vbox7.Name = "vbox7";
			vbox7.Spacing = 6;
			
			label1 = new Gtk.Label ();
			label1.Name = "label1";
			label1.Ypad = 2;
			label1.LabelProp = Mono.Unix.Catalog.GetString ("Get variable:");
			vbox7.Add (label1);
			Gtk.Box.BoxChild label1Child = (Gtk.Box.BoxChild)vbox7 [label1];
			label1Child.Position = 0;
			label1Child.Expand = false;
			label1Child.Fill = false;
			
			// The selected name becomes the getvar option text verbatim; bootmode is preselected.
			combGetVarMode = Gtk.ComboBox.NewText ();
			combGetVarMode.AppendText (Mono.Unix.Catalog.GetString ("bootmode"));
			combGetVarMode.AppendText (Mono.Unix.Catalog.GetString ("version-bootloader"));
			combGetVarMode.AppendText (Mono.Unix.Catalog.GetString ("version"));
			combGetVarMode.AppendText (Mono.Unix.Catalog.GetString ("product"));
			combGetVarMode.AppendText (Mono.Unix.Catalog.GetString ("serial"));
			combGetVarMode.WidthRequest = 300;
			combGetVarMode.Name = "combGetVarMode";
			combGetVarMode.Active = 0;
			vbox7.Add (combGetVarMode);
			Gtk.Box.BoxChild combGetVarModeChild = (Gtk.Box.BoxChild)vbox7 [combGetVarMode];
			combGetVarModeChild.Position = 1;
			combGetVarModeChild.Expand = false;
			combGetVarModeChild.Fill = false;
			
			vbox8 = new Gtk.VBox ();
			vbox8.Name = "vbox8";
			vbox8.Spacing = 6;
			
			label2 = new Gtk.Label ();
			label2.Name = "label2";
			label2.LabelProp = Mono.Unix.Catalog.GetString ("Set variable:");
			vbox8.Add (label2);
			Gtk.Box.BoxChild label2Child = (Gtk.Box.BoxChild)vbox8 [label2];
			label2Child.Position = 0;
			label2Child.Expand = false;
			label2Child.Fill = false;
			
			// bootmode is the only variable offered for setting.
			combSetVarMode = Gtk.ComboBox.NewText ();
			combSetVarMode.AppendText (Mono.Unix.Catalog.GetString ("bootmode"));
			combSetVarMode.Name = "combSetVarMode";
			combSetVarMode.Active = 0;
			vbox8.Add (combSetVarMode);
			Gtk.Box.BoxChild combSetVarModeChild = (Gtk.Box.BoxChild)vbox8 [combSetVarMode];
			combSetVarModeChild.Position = 1;
			combSetVarModeChild.Expand = false;
			combSetVarModeChild.Fill = false;
			
			vbox9 = new Gtk.VBox ();
			vbox9.Name = "vbox9";
			vbox9.Spacing = 6;
			
			vbox14 = new Gtk.VBox ();
			vbox14.Name = "vbox14";
			vbox14.Spacing = 6;
			
			// Supplies the value for setvar, with diags (index 1) preselected.
			combSetVarProp = Gtk.ComboBox.NewText ();
			combSetVarProp.AppendText (Mono.Unix.Catalog.GetString ("main"));
			combSetVarProp.AppendText (Mono.Unix.Catalog.GetString ("diags"));
			combSetVarProp.AppendText (Mono.Unix.Catalog.GetString ("fastboot"));
			combSetVarProp.Name = "combSetVarProp";
			combSetVarProp.Active = 1;
			vbox14.Add (combSetVarProp);
			Gtk.Box.BoxChild combSetVarPropChild = (Gtk.Box.BoxChild)vbox14 [combSetVarProp];
			combSetVarPropChild.Position = 0;
			combSetVarPropChild.Expand = false;
			combSetVarPropChild.Fill = false;
			
			label3 = new Gtk.Label ();
			label3.Name = "label3";
			label3.LabelProp = Mono.Unix.Catalog.GetString ("Flash parititon:");
			vbox14.Add (label3);
			Gtk.Box.BoxChild label3Child = (Gtk.Box.BoxChild)vbox14 [label3];
			label3Child.Position = 1;
			label3Child.Expand = false;
			label3Child.Fill = false;
			vbox9.Add (vbox14);
			Gtk.Box.BoxChild vbox14Child = (Gtk.Box.BoxChild)vbox9 [vbox14];
			vbox14Child.Position = 0;
			vbox14Child.Expand = false;
			vbox14Child.Fill = false;
			
			// diags is the only flash target offered.
			combFlashMode = Gtk.ComboBox.NewText ();
			combFlashMode.AppendText (Mono.Unix.Catalog.GetString ("diags"));
			combFlashMode.Name = "combFlashMode";
			combFlashMode.Active = 0;
			vbox9.Add (combFlashMode);
			Gtk.Box.BoxChild combFlashModeChild = (Gtk.Box.BoxChild)vbox9 [combFlashMode];
			combFlashModeChild.Position = 1;
			combFlashModeChild.Expand = false;
			combFlashModeChild.Fill = false;
			
			vbox11 = new Gtk.VBox ();
			vbox11.Name = "vbox11";
			vbox11.Spacing = 6;
			
			vbox12 = new Gtk.VBox ();
			vbox12.Name = "vbox12";
			vbox12.Spacing = 6;
			
			label6 = new Gtk.Label ();
			label6.Name = "label6";
			label6.LabelProp = Mono.Unix.Catalog.GetString ("Select file to flash:");
			vbox12.Add (label6);
			Gtk.Box.BoxChild label6Child = (Gtk.Box.BoxChild)vbox12 [label6];
			label6Child.Position = 0;
			label6Child.Expand = false;
			label6Child.Fill = false;
			
			hbox9 = new Gtk.HBox ();
			hbox9.Name = "hbox9";
			hbox9.Spacing = 6;
			
			// OnBtnAddFlashClicked reads this chooser's Filename directly when queuing a flash.
			fileFlashChooser = new Gtk.FileChooserButton (Mono.Unix.Catalog.GetString ("Vyberte soubor"), Gtk.FileChooserAction.Open);
			fileFlashChooser.Name = "fileFlashChooser";
			hbox9.Add (fileFlashChooser);
			Gtk.Box.BoxChild fileFlashChooserChild = (Gtk.Box.BoxChild)hbox9 [fileFlashChooser];
			fileFlashChooserChild.Position = 0;
			vbox12.Add (hbox9);
			Gtk.Box.BoxChild hbox9Child = (Gtk.Box.BoxChild)vbox12 [hbox9];
			hbox9Child.Position = 1;
			hbox9Child.Expand = false;
			hbox9Child.Fill = false;
			
			vbox16 = new Gtk.VBox ();
			vbox16.Name = "vbox16";
			vbox16.Spacing = 6;
			
			label7 = new Gtk.Label ();
			label7.Name = "label7";
			label7.LabelProp = Mono.Unix.Catalog.GetString ("Available tasks:");
			vbox16.Add (label7);
			Gtk.Box.BoxChild label7Child = (Gtk.Box.BoxChild)vbox16 [label7];
			label7Child.Position = 0;
			label7Child.Expand = false;
			label7Child.Fill = false;
			
			btnAddGetVar = new Gtk.Button ();
			btnAddGetVar.HeightRequest = 40;
			btnAddGetVar.CanFocus = true;
			btnAddGetVar.Name = "btnAddGetVar";
			btnAddGetVar.UseUnderline = true;
			btnAddGetVar.Label = Mono.Unix.Catalog.GetString ("Add \"Get variable\" task");
			vbox16.Add (btnAddGetVar);
			Gtk.Box.BoxChild btnAddGetVarChild = (Gtk.Box.BoxChild)vbox16 [btnAddGetVar];
			btnAddGetVarChild.Position = 1;
			btnAddGetVarChild.Expand = false;
			btnAddGetVarChild.Fill = false;
			vbox12.Add (vbox16);
			Gtk.Box.BoxChild vbox16Child = (Gtk.Box.BoxChild)vbox12 [vbox16];
			vbox16Child.Position = 2;
			vbox16Child.Expand = false;
			vbox16Child.Fill = false;
			vbox11.Add (vbox12);
			Gtk.Box.BoxChild vbox12Child = (Gtk.Box.BoxChild)vbox11 [vbox12];
			vbox12Child.Position = 0;
			vbox12Child.Expand = false;
			vbox12Child.Fill = false;
			
			btnAddSetVar = new Gtk.Button ();
			btnAddSetVar.HeightRequest = 40;
			btnAddSetVar.CanFocus = true;
			btnAddSetVar.Name = "btnAddSetVar";
			btnAddSetVar.UseUnderline = true;
			btnAddSetVar.Label = Mono.Unix.Catalog.GetString ("Add \"Set variable\" task");
			vbox11.Add (btnAddSetVar);
			Gtk.Box.BoxChild btnAddSetVarChild = (Gtk.Box.BoxChild)vbox11 [btnAddSetVar];
			btnAddSetVarChild.Position = 1;
			btnAddSetVarChild.Expand = false;
			btnAddSetVarChild.Fill = false;
			
			vbox2 = new Gtk.VBox ();
			vbox2.Name = "vbox2";
			vbox2.Spacing = 6;
			
			vbox17 = new Gtk.VBox ();
			vbox17.Name = "vbox17";
			vbox17.Spacing = 6;
			
			btnAddFlash = new Gtk.Button ();
			btnAddFlash.HeightRequest = 40;
			btnAddFlash.CanFocus = true;
			btnAddFlash.Name = "btnAddFlash";
			btnAddFlash.UseUnderline = true;
			btnAddFlash.Label = Mono.Unix.Catalog.GetString ("Add \"Flash partition\" task");
			vbox17.Add (btnAddFlash);
			Gtk.Box.BoxChild btnAddFlashChild = (Gtk.Box.BoxChild)vbox17 [btnAddFlash];
			btnAddFlashChild.Position = 0;
			btnAddFlashChild.Expand = false;
			btnAddFlashChild.Fill = false;
			
			btnAddReboot = new Gtk.Button ();
			btnAddReboot.HeightRequest = 40;
			btnAddReboot.CanFocus = true;
			btnAddReboot.Name = "btnAddReboot";
			btnAddReboot.UseUnderline = true;
			btnAddReboot.Label = Mono.Unix.Catalog.GetString ("Add \"Reboot\" task");
			vbox17.Add (btnAddReboot);
			Gtk.Box.BoxChild btnAddRebootChild = (Gtk.Box.BoxChild)vbox17 [btnAddReboot];
			btnAddRebootChild.Position = 1;
			btnAddRebootChild.Expand = false;
			btnAddRebootChild.Fill = false;
			vbox2.Add (vbox17);
			Gtk.Box.BoxChild vbox17Child = (Gtk.Box.BoxChild)vbox2 [vbox17];
			vbox17Child.Position = 0;
			vbox17Child.Expand = false;
			vbox17Child.Fill = false;
			
			progressbar = new Gtk.ProgressBar ();
			progressbar.HeightRequest = 30;
			progressbar.Name = "progressbar";
			progressbar.Text = "";
			progressbar.PulseStep = 0.2;
			vbox2.Add (progressbar);
			Gtk.Box.BoxChild progressbarChild = (Gtk.Box.BoxChild)vbox2 [progressbar];
			progressbarChild.Position = 1;
			progressbarChild.Expand = false;
			progressbarChild.Fill = false;
			
			vbox15 = new Gtk.VBox ();
			vbox15.Name = "vbox15";
			vbox15.Spacing = 6;
			
			btnExecAll = new Gtk.Button ();
			btnExecAll.HeightRequest = 60;
			btnExecAll.CanFocus = true;
			btnExecAll.Name = "btnExecAll";
			btnExecAll.UseUnderline = true;
			btnExecAll.Label = Mono.Unix.Catalog.GetString ("Execute all selected tasks");
			vbox15.Add (btnExecAll);
			Gtk.Box.BoxChild btnExecAllChild = (Gtk.Box.BoxChild)vbox15 [btnExecAll];
			btnExecAllChild.Position = 0;
			btnExecAllChild.Expand = false;
			btnExecAllChild.Fill = false;
			vbox2.Add (vbox15);
			Gtk.Box.BoxChild vbox15Child = (Gtk.Box.BoxChild)vbox2 [vbox15];
			vbox15Child.Position = 2;
			vbox15Child.Expand = false;
			vbox15Child.Fill = false;
			vbox11.Add (vbox2);
			Gtk.Box.BoxChild vbox2Child = (Gtk.Box.BoxChild)vbox11 [vbox2];
			vbox2Child.Position = 2;
			vbox2Child.Expand = false;
			vbox2Child.Fill = false;
			vbox9.Add (vbox11);
			Gtk.Box.BoxChild vbox11Child = (Gtk.Box.BoxChild)vbox9 [vbox11];
			vbox11Child.Position = 2;
			vbox11Child.Expand = false;
			vbox11Child.Fill = false;
			// Each section box is added inside the previous one (vbox9 into vbox8, vbox8 into
			// vbox7), so the right column is one nested chain rather than siblings.
			vbox8.Add (vbox9);
			Gtk.Box.BoxChild vbox9Child = (Gtk.Box.BoxChild)vbox8 [vbox9];
			vbox9Child.Position = 2;
			vbox9Child.Expand = false;
			vbox9Child.Fill = false;
			vbox7.Add (vbox8);
			Gtk.Box.BoxChild vbox8Child = (Gtk.Box.BoxChild)vbox7 [vbox8];
			vbox8Child.Position = 2;
			vbox8Child.Expand = false;
			vbox8Child.Fill = false;
			vbox6.Add (vbox7);
			Gtk.Box.BoxChild vbox7Child = (Gtk.Box.BoxChild)vbox6 [vbox7];
			vbox7Child.Position = 0;
			vbox7Child.Expand = false;
			vbox7Child.Fill = false;
			hbox7.Add (vbox6);
			Gtk.Box.BoxChild vbox6Child = (Gtk.Box.BoxChild)hbox7 [vbox6];
			vbox6Child.Position = 1;
			vbox6Child.Expand = false;
			vbox6Child.Fill = false;
			vbox1.Add (hbox7);
			Gtk.Box.BoxChild hbox7Child = (Gtk.Box.BoxChild)vbox1 [hbox7];
			hbox7Child.Position = 1;
			this.Add (vbox1);
			// Shows every child now, so that a later Show on the window alone displays the full
			// layout.
			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 631;
			this.DefaultHeight = 653;
			// Stays hidden; the constructor decides whether to show it after checking for the
			// required files.
			this.Hide ();
			// Handlers are wired last, after every widget exists. OnDeleteEvent is the handler
			// StartProcess swaps out while tasks run.
			this.DeleteEvent += new Gtk.DeleteEventHandler (OnDeleteEvent);
			ContentsAction.Activated += new EventHandler (OnContentsActionActivated);
			AboutAction.Activated += new EventHandler (OnAboutActionActivated);
			btnDeleteItem.Clicked += new EventHandler (OnBtnDeleteItemClicked);
			fileFlashChooser.SelectionChanged += new EventHandler (OnFileFlashChooserSelectionChanged);
			btnAddGetVar.Clicked += new EventHandler (OnBtnAddGetVarClicked);
			btnAddSetVar.Clicked += new EventHandler (OnBtnAddSetVarClicked);
			btnAddFlash.Clicked += new EventHandler (OnBtnAddFlashClicked);
			btnAddReboot.Clicked += new EventHandler (OnBtnAddRebootClicked);
			btnExecAll.Clicked += new EventHandler (OnBtnExecAllClicked);
		}
	}
}
