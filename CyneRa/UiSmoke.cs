/*
 * Runs a scripted pass over the live launcher window and writes the results to disk. It reads a
 * SmokeConfiguration, then steps through checks in a fixed order: runtime location, optional
 * settings migration, update check, install, verify, optional game launches, offline state and the
 * settings window. Check and Capture are local functions that share the checks counter and the
 * failures list. The finally block always writes results.json and shuts the application down, with
 * exit code 0 only when nothing failed.
 */
using Ixrezo.Distribution;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CyneRa;

public static class UiSmoke
{
	public static async Task Run(MainWindow window, string configPath)
	{
		int checks = 0;
		var failures = new List<string>();
		// Stays null if deserialization throws, so the finally block must cope with a missing
		// config.
		SmokeConfiguration config = null!;
		try
		{
			config = JsonSerializer.Deserialize<SmokeConfiguration>(File.ReadAllText(configPath), Protocol.Json) ?? throw new InvalidDataException("Smoke configuration missing.");
			Directory.CreateDirectory(config.Output);
			// Passes only when both the core library and the WPF assembly were loaded from under
			// the application base directory.
			Check(SafePaths.Within(AppContext.BaseDirectory, typeof(object).Assembly.Location) && SafePaths.Within(AppContext.BaseDirectory, typeof(Window).Assembly.Location), "Core CLR and WPF load from the portable folder");
			if (config.CheckMigration)
			{
				Check(window.SmokeSettings.ServerUrl == "https://updates.game.example/" && window.SmokeSettings.Transport == ReleaseTransport.Static, "Persisted 0.1 default migrated to official HTTPS static endpoint");
				Check(window.SmokeSettings.InstallPath == config.InstallPath && !window.SmokeSettings.AutomaticChecks && !window.SmokeSettings.MinimizeOnPlay, "Migration preserves game folder and user preferences");
				Check(File.Exists(Path.Combine(App.DataDirectory, "settings.json.v0.1-backup")), "Original settings backup retained");
				await Capture(window, config.Output, "00-migrated-settings");
				var settingsPath = Path.Combine(App.DataDirectory, "settings.json");
				// Keeps the exact original bytes so the finally below can put them back after the
				// file is deliberately corrupted.
				var original = File.ReadAllBytes(settingsPath);
				try
				{
					// The record with-expression copies the current settings and changes only the
					// endpoint to something that cannot be parsed.
					var invalid = JsonSerializer.SerializeToUtf8Bytes(window.SmokeSettings with { ServerUrl = "not a URL" }, Protocol.Json);
					File.WriteAllBytes(settingsPath, invalid);
					var loaded = LauncherSettings.Load(out var recovery);
					// Load is expected to replace the bad endpoint with the default, keep the
					// folder, report a recovery value and leave the file's bytes untouched.
					Check(loaded.ServerUrl == "https://updates.game.example/" && loaded.InstallPath == config.InstallPath && recovery != null && File.ReadAllBytes(settingsPath).SequenceEqual(invalid), "Invalid endpoint preserves usable folder/preferences and original settings bytes");
					File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
					{
						serverUrl = "http://192.168.1.20:47825/",
						installPath = config.InstallPath,
						rendering = "test", automaticChecks = false, minimizeOnPlay = false
					}, Protocol.Json));
					var explicitHttp = LauncherSettings.Load(out var explicitHttpIssue);
					// An explicit plain-HTTP endpoint must survive loading as legacy private
					// transport, with an issue reported.
					Check(explicitHttp.ServerUrl == "http://192.168.1.20:47825/" && explicitHttp.Transport == ReleaseTransport.LegacyPrivate && explicitHttpIssue != null, "Intentional custom 0.1 endpoint retained with mode notice");
				}
				finally { File.WriteAllBytes(settingsPath, original); }
			}
			await window.SmokeConfigure(new LauncherSettings { ServerUrl = config.Endpoint, InstallPath = config.InstallPath, MinimizeOnPlay = false });
			var status = window.CurrentStatus;
			Check(status is "Ready to install" or "Up to date", "Actual async update check completed");
			await Capture(window, config.Output, "01-launcher");
			// The task is started but not awaited yet, so a screenshot can be taken while the
			// install is still in progress.
			var installation = window.SmokeInstall();
			await Task.Delay(120);
			await Capture(window, config.Output, "02-install-progress");
			await installation;
			Check(window.CurrentStatus == "Ready to play", "Install completed in real WPF process");
			await Capture(window, config.Output, "02-installed");
			await window.SmokeRepair();
			Check(window.CurrentStatus == "Verification complete", "Verify control works");
			await Capture(window, config.Output, "03-verified");
			if (config.LaunchSynthetic)
			{
				await window.SmokePlay();
				await Task.Delay(300);
				Check(File.Exists(Path.Combine(window.GameFolder, "test-game-started.txt")), "Real child executable launched");
				// Writes an exit marker into the game folder, then waits 500 ms before taking the
				// screenshot.
				File.WriteAllText(Path.Combine(window.GameFolder, "test-game-exit.txt"), "exit");
				await Task.Delay(500);
				await Capture(window, config.Output, "04-game-exited");
			}
			if (config.LaunchGame)
			{
				await window.SmokePlay();
				await Task.Delay(4000);
				Check(window.SmokeGameRunning, "Actual installed IXREZO process is running");
				await Capture(window, config.Output, "04-actual-game-running");
				await window.SmokeCloseGame();
				await Task.Delay(300);
				Check(!window.SmokeGameRunning, "Actual game exits and restores launcher controls");
			}
			// Port 1 on loopback is expected to refuse the connection, which should leave the
			// window showing "Server unavailable".
			await window.SmokeConfigure(new LauncherSettings { ServerUrl = "http://127.0.0.1:1/", InstallPath = config.InstallPath, MinimizeOnPlay = false });
			Check(window.CurrentStatus == "Server unavailable", "Offline state is graceful");
			await Capture(window, config.Output, "05-offline");
			// Placed at -10000,-10000 and shown without activation or a taskbar entry, so it can
			// render without appearing on the visible desktop.
			var settingsWindow = new SettingsWindow(new LauncherSettings { InstallPath = config.InstallPath }) { Owner = window, ShowActivated = false, ShowInTaskbar = false, Left = -10000, Top = -10000, WindowStartupLocation = WindowStartupLocation.Manual };
			settingsWindow.Show();
			await Capture(settingsWindow, config.Output, "06-settings");
			settingsWindow.Close();
		}
		catch (Exception first) { failures.Add(first.ToString()); }
		finally
		{
			try { await window.SmokeCloseGame(); }
			catch (Exception cleanup) { failures.Add("Owned test game cleanup: " + cleanup.Message); window.SmokeKillOwnedGame(); }
			// If the config never loaded, the results are written next to the config file.
			var output = config?.Output ?? Path.GetDirectoryName(configPath)!;
			Directory.CreateDirectory(output);
			File.WriteAllText(Path.Combine(output, "results.json"), JsonSerializer.Serialize(new { checks, failures, note = "Actual WPF windows rendered off-screen with RenderTargetBitmap; software rendering; no claim of OS pointer/focus or second-PC testing." }, Protocol.Json));
			Application.Current.Shutdown(failures.Count == 0 ? 0 : 1);
		}

		async Task Capture(Window window, string folder, string name)
		{
			// The short delay gives pending layout and rendering work time to run before the
			// window is measured.
			await Task.Delay(120);
			window.UpdateLayout();
			// At 96 DPI one device-independent unit maps to one pixel, so an 800×600 window gives
			// an 800×600 PNG. Fractional sizes are truncated.
			var bmp = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
			bmp.Render(window);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bmp));
			using var stream = File.Create(Path.Combine(folder, name + ".png"));
			encoder.Save(stream);
		}
		// Every call adds one to checks, but only failed checks add their name to failures.
		void Check(bool pass, string name) { checks++; if (!pass) failures.Add(name); }
	}
}

/// <summary>
/// The three flags default to false, so when they are left out of the JSON the migration phase and
/// both launch phases are skipped.
/// </summary>
public sealed record SmokeConfiguration(string Output, string Endpoint, string InstallPath, bool CheckMigration = false, bool LaunchSynthetic = false, bool LaunchGame = false);
