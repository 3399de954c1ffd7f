/*
 * Drives the fastboot GUI's windows under NUnit by reading and clicking their private widgets
 * through reflection. GTK is set up once for the fixture. Each test runs in a fresh temporary
 * folder that holds a copy of bin/lib and is the current directory, so files deleted or written by
 * one test do not carry over to the next. Work that finishes later is awaited by Pump, which
 * handles pending GTK events until a condition holds or a time limit passes. The tests then check
 * queued task rows, dialog texts, log lines and files written under lib.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Gtk;
using NUnit.Framework;

namespace FastbootGUI
{
	[TestFixture]
	public class FastbootGUITests
	{
		/// <summary>
		/// Folder the runner started in: lib is copied from here, and each test returns here before
		/// its folder is deleted.
		/// </summary>
		string bin;
		string dir;
		
		[TestFixtureSetUp]
		public void InitGtk ()
		{
			// Widgets can't be built before Application.Init, and fixture setup runs once, so GTK
			// is set up a single time.
			Application.Init ();
			// Captured before any SetUp changes the current directory, so every test copies lib
			// from the same place.
			bin = Directory.GetCurrentDirectory ();
		}
		
		/* Each test runs in a folder of its own with a copy of bin/lib, so the Kindle starts anew. */
		[SetUp]
		public void CopyLib ()
		{
			dir = Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ());
			Directory.CreateDirectory (dir);
			// cp -r copies the lib folder itself, giving dir/lib. Both paths are quoted in case
			// they hold spaces, and WaitForExit makes sure the copy is done before a window looks
			// for its files.
			Process.Start ("cp", "-r \"" + bin + "/lib\" \"" + dir + "\"").WaitForExit ();
			// The tests use relative paths such as lib/run.sh, so these resolve inside the copy.
			Directory.SetCurrentDirectory (dir);
			// pass is static and outlives a test; resetting it means no test starts with a
			// password left over from another.
			MainWindow.pass = "";
		}
		
		[TearDown]
		public void RemoveFolder ()
		{
			// Leave the folder before removing it recursively.
			Directory.SetCurrentDirectory (bin);
			Directory.Delete (dir, true);
		}
		
		static T Get<T> (object o, string name)
		{
			// GetField returns null for a misspelled or public name, so the test then fails with a
			// NullReferenceException.
			return (T)o.GetType ().GetField (name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue (o);
		}
		
		static void Click (object o, string name)
		{
			// Click emits the clicked signal at once, so the button's handlers have run before the
			// next statement.
			Get<Button> (o, name).Click ();
		}
		
		static void Pump (Func<bool> done, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds (seconds);
			// A timeout does not throw: the asserts that follow report the failure. With done
			// always false and seconds 1, it just handles events for about a second.
			while (!done () && DateTime.Now < end) {
				// RunIteration(false) does not block; draining every pending event lets callbacks
				// queued by background work run, and the sleep avoids spinning.
				while (Application.EventsPending ())
					Application.RunIteration (false);
				Thread.Sleep (10);
			}
		}
		
		static string ErrorText (MainWindow win)
		{
			return Get<Label> (win.ErrorD, "lblError").Text;
		}
		
		static string LogText (MainWindow win)
		{
			return Get<TextView> (win, "Log").Buffer.Text;
		}
		
		static string[] Rows (MainWindow win)
		{
			TreeModel tasks = Get<TreeView> (win, "Tasks").Model;
			string[] rows = new string[tasks.IterNChildren ()];
			for (int i = 0; i < rows.Length; i++) {
				TreeIter iter;
				// Path strings "0", "1", … address the rows of a flat list in order.
				tasks.GetIterFromString (out iter, i.ToString ());
				// A reboot task, whose second column trims to empty, gives "reboot|".
				rows [i] = tasks.GetValue (iter, 0) + "|" + tasks.GetValue (iter, 1).ToString ().Trim ();
			}
			return rows;
		}
		
		static void Choose (MainWindow win, string file)
		{
			FileChooserButton chooser = Get<FileChooserButton> (win, "fileFlashChooser");
			// The chooser is compared against the absolute name, so the wait below can succeed.
			file = Path.GetFullPath (file);
			chooser.SetFilename (file);
			// Filename is not updated by SetFilename right away; wait until the chooser reports
			// it.
			Pump (() => chooser.Filename == file);
		}
		
		[Test]
		public void StartShowsTheMainWindowOnlyWithFastbootAndRunSh ()
		{
			MainWindow win = new MainWindow ();
			Assert.IsTrue (win.Visible);
			Assert.IsFalse (win.ErrorD.Visible);
			
			File.Delete ("lib/run.sh");
			win = new MainWindow ();
			Assert.IsFalse (win.Visible);
			Assert.AreEqual ("File \"run.sh\" hasn't been found.", ErrorText (win));
			
			// With lib gone, both files are missing, and the fastboot message is the one shown.
			Directory.Delete ("lib", true);
			win = new MainWindow ();
			Assert.IsFalse (win.Visible);
			Assert.IsTrue (win.ErrorD.Visible);
			Assert.AreEqual ("Fastboot binary hasn't been found.", ErrorText (win));
		}
		
		[Test]
		public void AddButtonsQueueTasksAndDeleteRemovesTheSelectedOne ()
		{
			MainWindow win = new MainWindow ();
			File.WriteAllText ("diags.img", "");
			// Entry 4 of the combo is what makes the getvar row read "serial" below.
			Get<ComboBox> (win, "combGetVarMode").Active = 4;
			Click (win, "btnAddGetVar");
			Click (win, "btnAddSetVar");
			Choose (win, "diags.img");
			Click (win, "btnAddFlash");
			Click (win, "btnAddReboot");
			string flash = "flash|diags \"" + Path.GetFullPath ("diags.img") + "\"";
			Assert.AreEqual (new string[] { "getvar|serial", "setvar|bootmode diags", flash, "reboot|" }, Rows (win));
			
			// Row 1 is the setvar task; after deletion the later rows move up.
			Get<TreeView> (win, "Tasks").Selection.SelectPath (new TreePath ("1"));
			Click (win, "btnDeleteItem");
			Assert.AreEqual (new string[] { "getvar|serial", flash, "reboot|" }, Rows (win));
		}
		
		[Test]
		public void FlashNeedsAChosenFileOfAtMost64MiB ()
		{
			MainWindow win = new MainWindow ();
			Click (win, "btnAddFlash");
			Assert.IsTrue (win.ErrorD.Visible);
			Assert.AreEqual ("First select a file to flash.", ErrorText (win));
			Click (win.ErrorD, "btnOK");
			Assert.IsFalse (win.ErrorD.Visible);
			
			using (FileStream file = File.Create ("big.img"))
				file.SetLength (MainWindow.MAX_FILESIZE + 1);
			Choose (win, "big.img");
			Click (win, "btnAddFlash");
			Assert.AreEqual ("Too big file.", ErrorText (win));
			Assert.AreEqual (0, Rows (win).Length);
		}
		
		[Test]
		public void ExecuteRunsTheQueueOnTheKindleAfterThePassword ()
		{
			MainWindow win = new MainWindow ();
			File.WriteAllText ("diags.img", "diags image");
			Click (win, "btnAddGetVar");
			Click (win, "btnAddSetVar");
			Choose (win, "diags.img");
			Click (win, "btnAddFlash");
			Click (win, "btnAddGetVar");
			Click (win, "btnAddReboot");
			Click (win, "btnExecAll");
			PasswordDialog password = Get<PasswordDialog> (win, "Password");
			Assert.IsTrue (password.Visible);
			Get<Entry> (password, "entryPassword").Text = "secret";
			Click (password, "btnOK");
			// The Execute button turning insensitive shows that the run has started.
			Pump (() => !Get<Button> (win, "btnExecAll").Sensitive);
			bool stuck = false;
			// If the delete handler entered a nested main loop, this timer quits it after five
			// seconds and flags it, so the test cannot hang.
			uint quit = GLib.Timeout.Add (5000, () => { stuck = true; Application.Quit (); return false; });
			// True means the delete event was handled, so the default close did not happen and the
			// window stays shown.
			Assert.IsTrue (win.ProcessEvent (Gdk.EventHelper.New (Gdk.EventType.Delete)));
			// Remove the timer so it can't fire during a later test.
			GLib.Source.Remove (quit);
			Assert.IsFalse (stuck, "closing while running must not start a main loop");
			Pump (() => Rows (win).Length == 0 && Get<Button> (win, "btnExecAll").Sensitive);
			Assert.IsTrue (win.Visible);
			
			string[] log = LogText (win).Split ('\n');
			// The first getvar reads main from lib/kindle before the setvar; the second one reads
			// diags. The final empty element comes from the trailing newline.
			Assert.AreEqual (new string[] { "Bootmode:  main", "Bootmode has been set to diags", "Flashing diags" }, new string[] { log [0], log [1], log [2] });
			StringAssert.IsMatch ("^Flashing finished in:  [0-9]+\\.[0-9]{3}s$", log [3]);
			Assert.AreEqual (new string[] { "Bootmode:  diags", "Rebooting", "" }, new string[] { log [4], log [5], log [6] });
			Assert.AreEqual (0, Rows (win).Length);
			Assert.IsTrue (Get<Button> (win, "btnAddFlash").Sensitive);
			Assert.IsTrue (Get<MenuBar> (win, "menubar1").Sensitive);
			StringAssert.Contains ("bootmode: diags", File.ReadAllText ("lib/kindle"));
			Assert.AreEqual ("diags image", File.ReadAllText ("lib/kindle.diags"));
		}
		
		[Test]
		public void ExecuteWithNoKindleOrNoToolKeepsTheTask ()
		{
			MainWindow win = new MainWindow ();
			// Without lib/kindle, fastboot finds no device.
			File.Delete ("lib/kindle");
			/* run.sh gets the password on its input, where sudo reads it, and not among its arguments. */
			File.WriteAllText ("lib/run.sh", "#!/bin/sh\nread -r pass\necho \"$pass|$*\" > args\nexec lib/fastboot \"$@\"\n");
			// With a password already set, the run starts without the dialog.
			MainWindow.pass = "secret";
			Click (win, "btnAddReboot");
			Click (win, "btnExecAll");
			Pump (() => LogText (win) != "" && Get<Button> (win, "btnExecAll").Sensitive);
			StringAssert.StartsWith ("No Kindle in fastboot has been found.", LogText (win));
			Assert.AreEqual (new string[] { "reboot|" }, Rows (win));
			// The line holds what the script read from its input before the "|" and its arguments
			// after it, so "secret|reboot" shows the password came only through input.
			Assert.AreEqual ("secret|reboot\n", File.ReadAllText ("args"));
			
			File.Delete ("lib/run.sh");
			// Keep the old log so only text added by the second run is checked.
			string log = LogText (win);
			Click (win, "btnExecAll");
			Pump (() => LogText (win) != log && Get<Button> (win, "btnExecAll").Sensitive);
			StringAssert.StartsWith ("Fastboot couldn't be started: ", LogText (win).Substring (log.Length));
			Assert.AreEqual (new string[] { "reboot|" }, Rows (win));
		}
		
		[Test]
		public void PasswordDialogStartsNothingWithoutAPassword ()
		{
			MainWindow win = new MainWindow ();
			Click (win, "btnAddReboot");
			Click (win, "btnExecAll");
			PasswordDialog password = Get<PasswordDialog> (win, "Password");
			// OK with an empty entry leaves the dialog open.
			Click (password, "btnOK");
			Assert.IsTrue (password.Visible);
			Get<Entry> (password, "entryPassword").Text = "secret";
			Click (password, "btnCancel");
			Assert.IsFalse (password.Visible);
			// Give any work that wrongly started a second to show up before the checks.
			Pump (() => false, 1);
			Assert.AreEqual ("", MainWindow.pass);
			Assert.AreEqual ("", LogText (win));
			Assert.AreEqual (new string[] { "reboot|" }, Rows (win));
			
			/* The task is deleted while the password is asked: the run ends at once and gives the window back. */
			Click (win, "btnExecAll");
			Get<TreeView> (win, "Tasks").Selection.SelectPath (new TreePath ("0"));
			Click (win, "btnDeleteItem");
			Get<Entry> (password, "entryPassword").Text = "secret";
			Click (password, "btnOK");
			// The progress bar turning insensitive marks the end of the run.
			Pump (() => !Get<ProgressBar> (win, "progressbar").Sensitive);
			Assert.IsTrue (Get<Button> (win, "btnExecAll").Sensitive);
			Assert.IsTrue (Get<MenuBar> (win, "menubar1").Sensitive);
		}
		
		[Test]
		public void HelpWalksItsStepsAndStaysWithinThem ()
		{
			MainWindow win = new MainWindow ();
			Get<Gtk.Action> (win, "ContentsAction").Activate ();
			HelpWindow help = Get<HelpWindow> (win, "Help");
			Assert.IsTrue (help.Visible);
			TextView text = Get<TextView> (help, "textview3");
			Image image = Get<Image> (help, "image2");
			// picture[i] tells whether step i+1 shows an image; step 1 is checked just below.
			bool[] picture = { true, true, true, false, false, true };
			string[] texts = new string[6];
			Assert.IsNotNull (image.Pixbuf);
			for (int step = 1; step < 6; step++) {
				Click (help, "BtnNext");
				texts [step] = text.Buffer.Text;
				Assert.AreEqual (picture [step], image.Pixbuf != null, "picture at step " + (step + 1));
				Assert.AreNotEqual (texts [step - 1], texts [step]);
			}
			// Next on the last step stays there.
			Click (help, "BtnNext");
			Assert.AreEqual (texts [5], text.Buffer.Text);
			for (int step = 4; step > 0; step--) {
				Click (help, "BtnPrev");
				Assert.AreEqual (texts [step], text.Buffer.Text);
			}
			// From step 2, two Prev clicks reach step 1 and stay there.
			Click (help, "BtnPrev");
			Click (help, "BtnPrev");
			StringAssert.StartsWith ("How to put Kindle to fastboot mode:", text.Buffer.Text);
			Assert.IsNotNull (image.Pixbuf);
		}
		
		[Test]
		public void AboutShowsAgainAfterClose ()
		{
			MainWindow win = new MainWindow ();
			Gtk.Action about = Get<Gtk.Action> (win, "AboutAction");
			AboutWindow window = Get<AboutWindow> (win, "About");
			about.Activate ();
			Assert.IsTrue (window.Visible);
			Click (window, "btnClose");
			Assert.IsFalse (window.Visible);
			about.Activate ();
			Assert.IsTrue (window.Visible);
		}
		
		[Test]
		public void WindowsDriverInstallReportsThroughTheErrorWindow ()
		{
			MainWindow win = new MainWindow ();
			// The version string passed here makes the help show driver buttons; the K4 one
			// appears only on step 5, after four Next clicks.
			HelpWindow help = new HelpWindow ("Microsoft Windows NT 6.1.7601 Service Pack 1", win);
			help.Show ();
			for (int step = 1; step < 4; step++)
				Click (help, "BtnNext");
			Assert.IsFalse (Get<Button> (help, "BtnK4Driver").Visible);
			Click (help, "BtnNext");
			Assert.IsTrue (Get<Button> (help, "BtnK4Driver").Visible);
			Click (help, "BtnK4Driver");
			Assert.AreEqual ("USB driver has been installed successfully.", ErrorText (win));
			// The help window stays insensitive while the error dialog is up, and OK gives it
			// back.
			Assert.IsFalse (help.Sensitive);
			Click (win.ErrorD, "btnOK");
			Assert.IsFalse (win.ErrorD.Visible);
			Assert.IsTrue (help.Sensitive);
			
			// Without this inf file the KT install fails, and the instruction box shows a path
			// ending in an inf file.
			File.Delete ("lib/drivers/KT/Kindle.inf");
			Click (help, "BtnKTDriver");
			Assert.AreEqual ("USB driver install failed. See instruction box for more information.", ErrorText (win));
			Assert.IsFalse (help.Sensitive);
			StringAssert.EndsWith (@"\lib\drivers\Kx\Kindle.inf", Get<TextView> (help, "textview3").Buffer.Text);
		}
	}
}
