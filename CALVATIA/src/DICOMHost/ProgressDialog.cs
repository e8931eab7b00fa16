/*
 * A small progress window whose caption shows the count, the total and the number of errors.
 * Display can be called from any thread and runs its update on the control's UI thread through
 * SafeInvoke.
 */
using System;
using System.Windows.Forms;

namespace DICOMHost
{
	public partial class ProgressDialog : Form
	{
		public ProgressDialog()
		{
			InitializeComponent();
		}

		public string Title
		{
			get { return this.Text; }
			set { this.Text = value; }
		}

		public int Error { get; set; }

		public int Length
		{
			get { return this.progressBar1.Maximum; }
			set 
			{ 
				// Setting a new total starts a fresh run: the bar value and the error count both
				// go back to zero.
				this.progressBar1.Value = 0;
				this.progressBar1.Maximum = value;
				this.Error = 0;
			}
		}

		public ProgressBarStyle Style
		{
			get { return this.progressBar1.Style; }
			set { this.progressBar1.Style = value; }
		}

		public int MarqueeAnimationSpeed
		{
			get { return this.progressBar1.MarqueeAnimationSpeed; }
			set { this.progressBar1.MarqueeAnimationSpeed = value; }
		}

		public int Count
		{
			get { return this.progressBar1.Value; }
			set 
			{
				// A count above the total is clamped, so with Maximum 10 a count of 12 shows as 10
				// / 10.
				if (value > this.progressBar1.Maximum)
					this.progressBar1.Value = this.progressBar1.Maximum;
				else
					this.progressBar1.Value = value;

				this.Text = String.Format("Progress... ({0} / {1}  Error: {2})", this.Count, this.Length, this.Error);
			}
		}

		private void ProgressDialog_Load(object sender, EventArgs e)
		{
			this.progressBar1.Value = 0;
			this.progressBar1.Maximum = 10;
		}

		public void Display(int length, int count, Exception ex)
		{
			this.SafeInvoke(c => 
			{
				// The total is only assigned when it changes, because assigning it resets the
				// errors; repeated calls with the same length keep adding up errors.
				if (this.Length != length)//length değişmiş demektir
					this.Length = length;

				if (ex != null)
				{
					// The error count is raised before Count is set, so the caption written by
					// Count already includes this error.
					this.Error++;
					Console.WriteLine(ex.ToString());
				}
				this.Count = count;
			});
		}
	}

	public static class ControlExtensions
	{
		public static void SafeInvoke<T>(this T control, Action<T> action) 
			where T : Control
		{
			if (control.InvokeRequired)
			{
				// Invoke is synchronous: the calling thread waits until the UI thread has run the
				// action.
				control.Invoke(action, control);
			}
			else
				action(control);
		}
	}
}
