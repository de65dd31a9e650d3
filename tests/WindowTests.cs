/*
 * Shows the main form under a chosen UI culture and checks its initial controls and the label's
 * localized text.
 */
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDPRIP_Report.Tests
{
	// Window job: the form as Program.Main shows it
	public class WindowTests
	{
		static Form1 Shown(string culture)
		{
			// The culture is set before the form is built, so its resources load in that language.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
			Form1 form = new Form1();
			form.Show();
			return form;
		}

		[Fact]
		public void OpensWithStartEnabledAndLabelInTheUiLanguage()
		{
			CultureInfo before = Thread.CurrentThread.CurrentUICulture;
			try
			{
				using(Form1 form = Shown("en-US"))
				{
					Assert.True(form.Controls["button1"].Enabled);
					Assert.Equal("This tool creates diagnostic report file for SDP-RIP", form.Controls["label1"].Text);
				}
				using(Form1 form = Shown("ja-JP"))
				{
					Assert.Equal("SDP-RIPの診断レポートを作成します", form.Controls["label1"].Text);
				}
			}
			finally
			{
				// Pending window messages are processed after the forms are disposed, and then the
				// thread's original UI culture is restored.
				Application.DoEvents();
				Thread.CurrentThread.CurrentUICulture = before;
			}
		}
	}
}
