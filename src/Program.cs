using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace EmberSetup
{
	internal class Meta
	{
		public string Version = "0.0.0", Product = "Fireleaf";
		public long Bytes = 419430400;
		public bool HasEngine;

		public static Meta Load()
		{
			var m = new Meta();
			var asm = Assembly.GetExecutingAssembly();
			// When meta.txt is missing, the built-in defaults stay.
			using (var s = asm.GetManifestResourceStream("meta.txt"))
			if (s != null)
			{
				foreach (var line in new StreamReader(s).ReadToEnd().Split('\n'))
				{
					var kv = line.Trim().Split(new[] { '=' }, 2);
					// Lines without "=" are skipped. Only the first "=" splits, so values may
					// contain more.
					if (kv.Length != 2) continue;
					if (kv[0] == "version") m.Version = kv[1];
					// TryParse sets Bytes to 0 on bad input, replacing the default.
					if (kv[0] == "bytes") long.TryParse(kv[1], out m.Bytes);
					// An empty product keeps the default name. An empty version is taken as it
					// stands.
					if (kv[0] == "product" && kv[1].Length > 0) m.Product = kv[1];
				}
			}
			// The payload is detected by its resource name only; it is not opened.
			m.HasEngine = asm.GetManifestResourceNames().Contains("engine.exe");
			return m;
		}

		public const string Exe = "Fireleaf.exe";
	}

	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			// The application comes first, so the window is its own and closing it ends the run.
			var app = new Application();
			// The sparks and buttons read Still while the window is built.
			Motion.Still = args.Contains("--still");
			var window = new InstallerWindow(Meta.Load(), args.Contains("--demo"));
			// Stage replaces the main button, so the state is previewed after it.
			window.Stage(After(args, "--stage"));
			window.PreviewState(After(args, "--state"));
			app.Run(window);
		}

		// The word after an option, or null, which Stage and PreviewState ignore.
		private static string After(string[] args, string option)
		{
			var i = Array.IndexOf(args, option);
			return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
		}
	}
}
