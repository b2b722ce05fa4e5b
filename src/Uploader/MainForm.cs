/*
 * The window shows the Steam account, the results folder, the last uploaded lap and a running log,
 * with a start-with-Windows box, an uninstall button and a link to the site, while a tray icon
 * with Open and Exit keeps the app reachable when the window is hidden. Log lines and lap changes
 * arrive from other threads, so their handlers go through BeginInvoke on a handle made up front.
 * OnShown fills the account and folder labels from what uploader.Start found, so Start has to run
 * before the window first shows. Only Quit lets a user close end the program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace NorvaRo
{
	/// <summary>
	/// The window and the tray icon. Closing the window only hides it: the uploads go on until Exit.
	/// </summary>
	public sealed class MainForm : Form
	{
		private readonly Settings settings;
		private readonly Uploader uploader;
		private readonly Label who = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
		private readonly Label where = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
		/// <summary>
		/// Larger font and a fixed height, so the last lap stands out above the log.
		/// </summary>
		private readonly Label lastLap = new Label { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), Font = new Font(FontFamily.GenericSansSerif, 13f) };
		private readonly CheckBox startWithWindows = new CheckBox { Dock = DockStyle.Bottom, Text = "Start with Windows", Padding = new Padding(6, 0, 0, 0) };
		private readonly TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.Name };
		/// <summary>
		/// Set by Quit; while it is false, OnFormClosing turns a user close into a hide.
		/// </summary>
		private bool quitting;

		public MainForm(Settings settings, Uploader uploader)
		{
			this.settings = settings;
			this.uploader = uploader;
			Text = AppInfo.Name + " " + AppInfo.Version;
			Icon = SystemIcons.Application;
			ClientSize = new Size(560, 380);

			var site = new LinkLabel { Dock = DockStyle.Bottom, Text = AppInfo.SiteUrl };
			site.LinkClicked += (s, e) => Process.Start(AppInfo.SiteUrl);
			var uninstall = new Button { Dock = DockStyle.Bottom, Text = "Uninstall" };
			uninstall.Click += (s, e) => Uninstall();
			// Click is used rather than CheckedChanged: setting Checked from code, as
			// ToggleStartWithWindows does, raises no Click and so starts no second toggle.
			startWithWindows.Checked = Installer.StartsWithWindows;
			startWithWindows.Click += (s, e) => ToggleStartWithWindows();
			// Docked controls are laid out from the last added to the first.
			Controls.AddRange(new Control[] { log, lastLap, where, who, startWithWindows, site, uninstall });

			var menu = new ContextMenuStrip();
			menu.Items.Add("Open", null, (s, e) => Open());
			menu.Items.Add("Exit", null, (s, e) => Quit());
			tray.ContextMenuStrip = menu;
			tray.DoubleClick += (s, e) => Open();
			tray.Visible = true;

			// Fills the label from the saved settings before any upload runs.
			ShowLastLap();
			// The handle exists from the start, so lines logged while the window is hidden still arrive.
			CreateHandle();
			// BeginInvoke needs the handle made just above and queues the update on the window's
			// thread without waiting for it.
			Log.Line += line => BeginInvoke(new Action(() => log.AppendText(line + Environment.NewLine)));
			uploader.LastLapChanged += () => BeginInvoke(new Action(ShowLastLap));
		}

		private void ShowLastLap()
		{
			DateTime at;
			// LastLapAt is parsed with RoundtripKind, so a value ending in Z reads as UTC and is
			// shown in local time in the short "g" pattern; a value that does not parse is shown
			// as it stands.
			string when = DateTime.TryParse(settings.LastLapAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)
				? at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
				: settings.LastLapAt;
			lastLap.Text = string.IsNullOrEmpty(settings.LastLapText) ? "No lap uploaded yet" : "Last lap: " + settings.LastLapText + "   " + when;
		}

		/// <summary>
		/// Runs at the first show, so a start with --tray leaves these labels and the question
		/// below until the first Open.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			SteamUser user = uploader.User;
			who.Text = user == null ? "No Steam account found: sign in to Steam" : "Steam account: " + user.Persona + " (" + user.SteamId + ")";
			where.Text = uploader.Folder == null ? "Le Mans Ultimate was not found: set ResultsDir in settings.json" : "Results folder: " + uploader.Folder;

			// The answer is saved by ImportPast or DeclinePast, so the question comes at most
			// once; with no past files nothing is saved and the question can come at a later first
			// show.
			if (settings.PastSessionsAsked) return;
			int past = uploader.PastFiles().Count;
			if (past == 0) return;
			if (MessageBox.Show(this, "Upload the " + past + " sessions you drove before the uploader was installed?", AppInfo.Name, MessageBoxButtons.YesNo) == DialogResult.Yes)
				uploader.ImportPast();
			else
				uploader.DeclinePast();
		}

		/// <summary>
		/// Checked has already flipped when this runs: unchecked removes the entry, checked
		/// installs a copy that is not yet the installed one, or else just adds the entry.
		/// </summary>
		private void ToggleStartWithWindows()
		{
			if (!startWithWindows.Checked) Installer.SetStartWithWindows(false);
			else if (!Installer.IsInstalledCopy) Installer.Install();
			else Installer.SetStartWithWindows(true);
			// Reads the state back, so the box shows what actually happened, even when the call
			// did not take.
			startWithWindows.Checked = Installer.StartsWithWindows;
		}

		private void Uninstall()
		{
			if (MessageBox.Show(this, "Remove " + AppInfo.Name + ", its start entry and its data from this computer?", AppInfo.Name, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
			Installer.Uninstall();
			// Quit follows, so the program ends once its files are gone.
			Quit();
		}

		private void Open()
		{
			Show();
			WindowState = FormWindowState.Normal;
			Activate();
		}

		public void Quit()
		{
			quitting = true;
			// Hides the tray icon before the exit.
			tray.Visible = false;
			Application.Exit();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only a user close is turned into a hide; a close for any other reason, or any close
			// after Quit, goes through.
			if (!quitting && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}
	}
}
