/*
 * Initializes GTK, builds the main window, then runs the event loop.
 */
using System;
using Gtk;

namespace FastbootGUI
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			Application.Init ();
			new MainWindow ();
			Application.Run ();
		}
	}
}
