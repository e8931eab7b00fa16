using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using CALVATIA.Owin.FileSystems;
using LightNode.Server;
using Microsoft.Owin.Hosting;

namespace DICOMHost
{
	/// <summary>
	/// Reads the medium the program sits on, serves the viewer and the web API on a free local
	/// port and shows its address. The constructor stays trivial: a second launch builds a Form1
	/// only to hand its arguments to the first.
	/// </summary>
	public partial class Form1 : Form
	{
		private Model _model;
		private IDisposable _server;
		private string _url;

		public Form1()
		{
			InitializeComponent();
		}

		private void Form1_Shown(object sender, EventArgs e)
		{
			var root = AppDomain.CurrentDomain.BaseDirectory;
			_model = new Model(Application.StartupPath);
			var accountId = _model.AllAccounts()[0].Id;

			TempCleaner.Instance.TempPath = _model.GetTempFolder();
			TempCleaner.Instance.ViewStatuses = Model.ViewStatuses;
			TempCleaner.Instance.TempFolderClear();
			TempCleaner.Instance.StartTempClearTimer();

			using (var dialog = new ProgressDialog { Title = "Loading...", Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 })
			{
				dialog.Shown += async (s, a) =>
				{
					_model.DIR = await ReadDir(root, dialog);
					dialog.Close();
				};
				dialog.ShowDialog(this);
			}

			_url = "http://localhost:" + FreePort() + "/";
			var api = new LightNodeDispatcher("/api", typeof(CALVATIA.DSP.Web.ApiContractBase).Assembly);
			var files = new StaticFileServer(new MemoryFileSystem(new ZipEnumerator(Path.Combine(root, "viewer.zip"))));
			_server = HttpListenerHost.Start(_url, async environment =>
			{
				environment["Account"] = accountId;
				environment["ModelHandler"] = _model;
				if (!await api.Invoke(environment) && !await files.Invoke(environment))
					environment["owin.ResponseStatusCode"] = 404;
			});

			linkLabel1.Text = _url;
			Console.WriteLine(_url);
			OpenBrowser();
		}

		/// <summary>
		/// The medium's DICOMDIR, else a scan of its folders; null when neither finds images.
		/// </summary>
		private static async Task<DIR> ReadDir(string root, ProgressDialog dialog)
		{
			var path = Path.Combine(root, "DICOMDIR");
			try
			{
				if (File.Exists(path))
				{
					var dir = await Task.Run(() => DIRReader.Read(path));
					if (dir != null)
						return dir;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			dialog.Style = ProgressBarStyle.Continuous;
			try
			{
				return await DIRReader.ReadFolder(root, true, dialog.Display);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				return null;
			}
		}

		private void Form1_FormClosed(object sender, FormClosedEventArgs e)
		{
			_server?.Dispose();
			TempCleaner.Instance.StopTempClearTimer();
			TempCleaner.Instance.TempFolderClear();
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			OpenBrowser();
		}

		private void OpenBrowser()
		{
			if (_url == null)
				return;
			try
			{
				Process.Start(_url);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
