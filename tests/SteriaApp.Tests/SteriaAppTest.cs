/*
 * Runs SteriaApp on a thread of its own in a new temporary folder holding sofieapp.cfg, and drives
 * it through files: a test writes command.rq, waits until the app deletes it, then reads the reply
 * from result.res. Form state is read and buttons are pressed through Invoke on the app's UI
 * thread, and a few tests reach private fields and methods by reflection. All tests share the one
 * app started in setup, so state such as whether the form is visible carries from one test to the
 * next.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SteriaApp.Tests
{
	/// <summary>
	/// Starter SteriaApp i en mappe med sofieapp.cfg og gir den kommandoer slik Melrefen gjør:
	/// skriver command.rq, venter til den er slettet og leser result.res
	/// </summary>
	[TestFixture]
	public class SteriaAppTest
	{
		private string commandArea;
		private SteriaApp app;

		[TestFixtureSetUp]
		public void StartApp()
		{
			// A Guid in the folder name keeps runs apart; the trailing "/" is there because later
			// paths are built by plain concatenation.
			commandArea = Path.Combine(Path.GetTempPath(), "SteriaAppTest" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(commandArea);
			// Gamle triggere, og logging som var slått på ved forrige start
			File.WriteAllText(commandArea + "command.tmp", "");
			File.WriteAllText(commandArea + "result.res", "gammel");
			File.Create(commandArea + "\\Logg\\Logg.cfg").Close();
			// The app is expected to find sofieapp.cfg in the current directory, and COMMAREA
			// tells it which folder to watch for commands.
			Directory.SetCurrentDirectory(commandArea);
			File.WriteAllText("sofieapp.cfg", "<PRINT>          :23\r\n<COMMAREA>       :" + commandArea + "\r\n");
			// Set from the Shown event, so setup goes on only once the form is up, failing after
			// 30 seconds.
			ManualResetEvent vist = new ManualResetEvent(false);
			Thread t = new Thread(delegate()
			{
				app = new SteriaApp();
				app.Shown += delegate { vist.Set(); };
				Application.Run(app);
			});
			// Windows Forms needs a single-threaded apartment for its message loop.
			t.SetApartmentState(ApartmentState.STA);
			// A background thread does not keep the test process alive after the tests end.
			t.IsBackground = true;
			t.Start();
			Assert.IsTrue(vist.WaitOne(30000), "SteriaApp startet ikke");
		}

		private void PaSkjermen(MethodInvoker m)
		{
			app.Invoke(m);
		}

		private void VentPa(Func<bool> ferdig, string hva)
		{
			// Polls every 100 ms and fails on the 300th try, so a wait lasts at most about 30
			// seconds.
			for (int i = 0; !ferdig(); i++)
			{
				if (i == 300)
					Assert.Fail("Ventet forgjeves på " + hva);
				Thread.Sleep(100);
			}
		}

		private void Skriv(string kommando)
		{
			File.WriteAllText(commandArea + "command.rq", kommando);
		}

		private string Svar()
		{
			VentPa(() => !File.Exists(commandArea + "command.rq"), "svar");
			// la SteriaApp gjøre ferdig det den holder på med
			PaSkjermen(delegate { });
			// TrimEnd drops any trailing line break so replies can be compared exactly.
			return File.ReadAllText(commandArea + "result.res").TrimEnd();
		}

		private void Trykk(string knapp)
		{
			// Find searches nested controls too; indexing [0] throws if no control has that name.
			PaSkjermen(delegate { ((Button)app.Controls.Find(knapp, true)[0]).PerformClick(); });
		}

		private string Memo()
		{
			string tekst = null;
			PaSkjermen(delegate { tekst = app.Controls.Find("memo", true)[0].Text; });
			return tekst;
		}

		private void VisAdmin()
		{
			// Hiding first makes the wait on Visible pass only once the Admin command has shown
			// the form again.
			PaSkjermen(delegate { app.Hide(); });
			Skriv("Admin");
			VentPa(() => app.Visible, "admin");
		}

		[Test]
		public void Start()
		{
			Assert.AreEqual("SteriaApp 1.1.4", app.Text);
			Assert.IsFalse(File.Exists(commandArea + "command.tmp"));
			// At start the stale result.res must be removed or overwritten.
			Assert.IsFalse(File.Exists(commandArea + "result.res") && File.ReadAllText(commandArea + "result.res") == "gammel");
		}

		[Test]
		public void Kortbetaling()
		{
			Skriv("OverfBel;100;150");
			string svar = Svar();
			StringAssert.StartsWith("0;Transaksjon: 51", svar);
			StringAssert.Contains("Totalt: 150", svar);
			StringAssert.Contains("Sett inn kort", Memo());
			Assert.IsFalse(app.Visible);
		}

		[Test]
		public void KortbetalingFeil()
		{
			Skriv("OverfBel;100");
			Assert.AreEqual("1;feil i overfør", Svar());
			Skriv("OverfBel;0;0");
			Assert.AreEqual("1;113:Illegal amount", Svar());
		}

		[Test]
		public void Avbryt()
		{
			Skriv("OverfBel;200;200");
			// The close button reads "&Avbryt" only while a payment is running, so the click
			// cancels instead of closing.
			VentPa(() => app.Controls.Find("uxLukk", true)[0].Text == "&Avbryt", "betaling");
			Trykk("uxLukk");
			StringAssert.StartsWith("1;", Svar());
			StringAssert.Contains("Ber betalingsterminalen om å avbryte", Memo());
		}

		[Test]
		public void Admin()
		{
			VisAdmin();
			Trykk("uxLukk");
			Assert.AreEqual("0", Svar());
			Assert.IsFalse(app.Visible);
		}

		[Test]
		public void AvstemmingFraMelrefen()
		{
			Skriv("Avstemming");
			StringAssert.StartsWith("0;Avstemming", Svar());
			Assert.IsFalse(app.Visible);
		}

		[Test]
		public void Terminalverktoy()
		{
			VisAdmin();
			Trykk("uxXrapport");
			StringAssert.StartsWith("0;X-rapport", Svar());
			StringAssert.Contains("Transaksjonen ble godkjent", Memo());
			// Terminalen svarer med en kode som verken er godkjent eller avvist
			object steria = typeof(SteriaApp).GetField("steria", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
			PaSkjermen(delegate
			{
				steria.GetType().GetField("result").SetValue(steria, 0);
				typeof(SteriaApp).GetMethod("steria_OnSteriaReturn", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
			});
			Assert.AreEqual("1;OnSteriaReturn: Ukjent resultat: 0", Svar());
		}

		[Test]
		public void TestKommunikasjon()
		{
			VisAdmin();
			Trykk("bTestComm");
			StringAssert.Contains("--- Test : 0 > Returned: OK", Memo());
			Trykk("uxLukk");
			// Waiting for the reply after closing leaves no pending command for the next test.
			Svar();
		}

		[Test]
		public void Logging()
		{
			Skriv("OverfBel;250;250");
			StringAssert.StartsWith("0;Transaksjon: 48", Svar());
			// Loggen kan leses når den er stoppet fra menyen
			MenuItem mnuAktiverLogg = (MenuItem)typeof(SteriaApp).GetField("mnuAktiverLogg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
			PaSkjermen(delegate { mnuAktiverLogg.PerformClick(); });
			// Stopping logging from the menu removes Logg.cfg; the second click below creates it
			// again, leaving logging on as it was at start.
			Assert.IsFalse(File.Exists(commandArea + "\\Logg\\Logg.cfg"));
			DateTime dt = DateTime.Now;
			// The log file name holds the year and the month padded to two digits, so month 3
			// becomes "03".
			string logg = File.ReadAllText(commandArea + "\\Logg\\SteriaApp_" + dt.Year + "_" + dt.Month.ToString("d2") + ".log");
			StringAssert.Contains("Transaksjon fra Melrefen. Totalt: 250  VareKjøp: 250", logg);
			PaSkjermen(delegate { mnuAktiverLogg.PerformClick(); });
			Assert.IsTrue(File.Exists(commandArea + "\\Logg\\Logg.cfg"));
		}
	}
}
