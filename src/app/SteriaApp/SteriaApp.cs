/*
 * Runs a tray-resident form that links a file-based command channel to the payment terminal
 * library held in steria. A FileSystemWatcher on commandArea hands each changed .rq file to
 * processCommand, which parses semicolon-separated commands and starts a purchase, an admin
 * function or a reconciliation. The terminal's return and status events are queued to the UI
 * thread, where steria_OnSteriaReturn answers through sendToMelrefen by writing result.res and
 * deleting command.rq. SetInteractiveState switches between busy and idle views, and
 * skjulVedReturn decides whether the window hides after an answer. SettOpp must run before logging
 * or the watcher do any work, since it sets commandArea, the watcher path and the log paths.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using STERIAPAYLib;

namespace SteriaApp
{
	public class SteriaApp : System.Windows.Forms.Form
	{

		private STERIAPAYLib.SteriaPayApiClass steria;
		private System.Windows.Forms.NotifyIcon niBankterm;
		private System.Windows.Forms.ContextMenu cmContext;
		private System.Windows.Forms.MenuItem mnuAvslutt;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox memo;
		private System.Windows.Forms.Button uxDaglOmsetn;
		private System.Windows.Forms.Button uxZrapport;
		private System.Windows.Forms.Button uxAvstemming;
		private System.Windows.Forms.Button uxXrapport;
		private System.Windows.Forms.Button uxAnnuller;
		private System.Windows.Forms.Button uxLukk;
		private System.Windows.Forms.Button bTestComm;

		/// <summary>
		/// Transaction type codes, passed as the first argument of startTransaction.
		/// </summary>
		public static short TRANS_KJOP = 48;
		public static short TRANS_RETUR = 49;
		public static short TRANS_ANNULER = 50;
		public static short TRANS_KJOP_MED_UTTAK = 51;
		public static short TRANS_INNSKUDD = 56;
		public static short TRANS_UTTAK = 57;

		/// <summary>
		/// Mode codes for startTransaction: processCommand uses MODUS_NORMAL and uxAnnuller_Click
		/// uses MODUS_SIMULER.
		/// </summary>
		public static short MODUS_NORMAL = 48;
		public static short MODUS_FORESPORSEL = 49;
		public static short MODUS_SIMULER = 50;
		private System.Windows.Forms.GroupBox uxBettermverktoy;

		private bool firstActivation=true;
		private short printerWidth=23;
		/// <summary>
		/// Prefixed directly to file names, so it needs its trailing separator; for example,
		/// 'C:\cmd\' gives 'C:\cmd\command.rq'.
		/// </summary>
		private string commandArea="";

		private System.IO.FileSystemWatcher fileWatcher;
		private delegate void SteriaReturnDelegate ();

		/// <summary>
		/// Set in SettOpp. Logging is on whenever LoggCfg exists inside this directory, so the
		/// setting survives restarts.
		/// </summary>
		private string LoggPath;
		private string LoggCfg;
		private System.IO.FileStream LoggFil;
		private bool LoggFilOpen=false;
		/// <summary>
		/// Month of the open log file, which AddToLogg compares with the current month to roll
		/// over. CloseLogg resets it to 0.
		/// </summary>
		private int LoggMnd=0;


		private string configFile="sofieapp.cfg";

		/// <summary>
		/// When true, steria_OnSteriaReturn hides the window after the terminal answers.
		/// </summary>
		private bool skjulVedReturn=false;
		private System.Windows.Forms.MenuItem mnuAktiverLogg;
		/// <summary>
		/// Set when the caller sent Admin and cleared by Skjul. The admin buttons only change
		/// skjulVedReturn while it is set.
		/// </summary>
		private bool AdminFraMelrefen = false;

		private bool LoggingAktivert()
		{
			if (System.IO.File.Exists(LoggCfg))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Swallows any failure and returns false, so callers simply skip logging when the
		/// directory cannot be made.
		/// </summary>
		private bool PrepareLoggPath()
		{
			try 
			{
				if (!System.IO.Directory.Exists(LoggPath))
				{
					System.IO.Directory.CreateDirectory(LoggPath);
				}
				return true;
			}
			catch
			{}
			return false;
		}

		/// <summary>
		/// The marker file is created before InitLogg opens the log, and only then can AddToLogg
		/// write the first line.
		/// </summary>
		private void AktiverLogging()
		{
			System.IO.FileStream fs;
			if (!LoggingAktivert())
			{
				try 
				{
					if (PrepareLoggPath())
					{
							fs = System.IO.File.Create(LoggCfg);
							fs.Close();
							InitLogg();
							AddToLogg("Logging aktivert",false);
					}
				}
				catch
				{}
			}
		}


		private void DeaktiverLogging()
		{
			if (LoggingAktivert())
			{
				// Written before closing, because AddToLogg writes nothing once LoggFilOpen is
				// false.
				AddToLogg("Deaktiverer logging", false);
				CloseLogg();
				try 
				{
					System.IO.File.Delete(LoggCfg);
				}
				catch
				{}
			}
		}

		private void InitLogg()
		{
			if (!LoggFilOpen)
			{
				try 
				{
					if (PrepareLoggPath())
					{
						DateTime dt = System.DateTime.Now;
						LoggMnd = dt.Month;
						// Create file if not exists, else open for append
						string fn=LoggPath+"SteriaApp_"+dt.Year+"_"+LoggMnd.ToString("d2")+".log";
						LoggFil = new FileStream(fn,System.IO.FileMode.Append,System.IO.FileAccess.Write);
						LoggFilOpen=true;
					}
				}
				catch
				{}
			}
		}

		private void CloseLogg()
		{
			if (LoggFilOpen)
			{
				try 
				{
					LoggFil.Close();
					LoggFilOpen=false;
					LoggMnd=0;
				}
				catch
				{}
			}
		}

		private void AddToLogg(string Msg, bool VisIMemo)
		{
			if (LoggFilOpen)
			{
				// When the month has changed, the old file is closed and InitLogg opens the file
				// for the new month before writing.
				if (System.DateTime.Now.Month!=LoggMnd)
				{
					CloseLogg();
					InitLogg();
				}
				try 
				{
					// A new writer wraps the shared stream on each call and is only flushed, so
					// LoggFil stays open for later calls. The seek keeps every line at the end of
					// the file.
					StreamWriter sw = new StreamWriter(LoggFil);
					sw.BaseStream.Seek(0,SeekOrigin.End);
					sw.WriteLine(System.DateTime.Now+": "+Msg);
					sw.Flush();
				}
				catch
				{}
			}
			// Memo output happens even when file logging is off.
			if (VisIMemo)
			{
				memo.AppendText(Msg+"\r\n");
			}
		}

		public SteriaApp()
		{
			InitializeComponent();
			steria = new STERIAPAYLib.SteriaPayApiClass();
			steria.OnSteriaReturn += new STERIAPAYLib.OnSteriaReturnEventHandler(this.SteriaReturn);
			steria.OnSteriaStatus += new STERIAPAYLib.OnSteriaStatusEventHandler(this.SteriaStatus);
			// Runs before InitLogg, because InitLogg needs the LoggPath and LoggCfg that SettOpp
			// sets.
			SettOpp();
			if (LoggingAktivert())
				InitLogg();
		}

		[STAThread]
		static void Main() 
		{
			bool fCreatedNew=true;
			// A named mutex owned by the first instance makes a second start see fCreatedNew
			// false, show a message and return without creating a form.
			System.Threading.Mutex sem = new System.Threading.Mutex(true,"SteriaApp",out fCreatedNew);
			if (!fCreatedNew) 
			{
				MessageBox.Show("SteriaApp ser ut til å kjøre allerede");
				Application.Exit();
			}
			else
			{
				try 
				{
					Application.EnableVisualStyles();
					Application.Run(new SteriaApp());
				} 
				catch (Exception ex) 
				{
					// Any exception escaping the message loop is shown in full here.
					MessageBox.Show("En feil har oppstått\n\n"+ex.ToString()+"\n"+ex.StackTrace+"\n\n"+(ex.InnerException != null ? ex.InnerException.ToString() : "")+"\n"+ex.StackTrace);
				}
			}
		}
	
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Closes the terminal connection before the container components are disposed.
				steria.spClose();
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
	

		#region Windows Form Designer generated code

		private void SteriaApp_Closing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			DialogResult retval;
			// A Windows shutdown skips the confirmation. Otherwise, answering No cancels the close
			// and keeps the terminal connection.
			if(e.CloseReason != CloseReason.WindowsShutDown)
			{
				if(WindowState == FormWindowState.Minimized)
				{
					retval=MessageBox.Show(this,
						"Sikker på at du vil avslutte kommunikasjonen med betalingsterminalen?\n"+
						"Dette vil i så fall føre til at du ikkje kan bruke betalingsterminal i Melrefen.\n\n"+
						"Likevel avslutte?",
						"Obs!", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				}
				else
				{
					retval=MessageBox.Show(this,
						"Du er nå i ferd med å stenge av kommunikasjonen med betalingsterminalen.\n"+
						"For å beholde kommunikasjonen, men gå tilbake uten å gjøre noe, kan du bruke\n"+
						"'Gjem admin'-knappen.\n\n"+
						"Vil du stenge av?",
						"Obs!", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				}
				if(retval == DialogResult.No)
				{
					e.Cancel = true;
					return;
				}
			}
			// Removes a pending command file so it is not acted on later. File.Delete does not
			// throw when the file is absent.
			File.Delete(commandArea+"command.rq");
			AddToLogg("--- SteriaApp avslutter",false);
			CloseLogg();
		}


		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SteriaApp));
			this.memo = new System.Windows.Forms.TextBox();
			this.uxDaglOmsetn = new System.Windows.Forms.Button();
			this.uxZrapport = new System.Windows.Forms.Button();
			this.uxAvstemming = new System.Windows.Forms.Button();
			this.uxXrapport = new System.Windows.Forms.Button();
			this.uxAnnuller = new System.Windows.Forms.Button();
			this.uxLukk = new System.Windows.Forms.Button();
			this.bTestComm = new System.Windows.Forms.Button();
			this.uxBettermverktoy = new System.Windows.Forms.GroupBox();
			this.fileWatcher = new System.IO.FileSystemWatcher();
			this.niBankterm = new System.Windows.Forms.NotifyIcon(this.components);
			this.cmContext = new System.Windows.Forms.ContextMenu();
			this.mnuAktiverLogg = new System.Windows.Forms.MenuItem();
			this.mnuAvslutt = new System.Windows.Forms.MenuItem();
			this.uxBettermverktoy.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.fileWatcher)).BeginInit();
			this.SuspendLayout();
			// 
			// memo
			// 
			this.memo.ForeColor = System.Drawing.SystemColors.WindowText;
			this.memo.HideSelection = false;
			this.memo.Location = new System.Drawing.Point(8, 8);
			this.memo.Multiline = true;
			this.memo.Name = "memo";
			this.memo.ReadOnly = true;
			this.memo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.memo.Size = new System.Drawing.Size(240, 192);
			this.memo.TabIndex = 1;
			this.memo.TabStop = false;
			// 
			// uxDaglOmsetn
			// 
			this.uxDaglOmsetn.Location = new System.Drawing.Point(128, 16);
			this.uxDaglOmsetn.Name = "uxDaglOmsetn";
			this.uxDaglOmsetn.Size = new System.Drawing.Size(104, 32);
			this.uxDaglOmsetn.TabIndex = 3;
			this.uxDaglOmsetn.Text = "Daglig omsetning";
			this.uxDaglOmsetn.Click += new System.EventHandler(this.uxDaglOmsetn_Click);
			// 
			// uxZrapport
			// 
			this.uxZrapport.Location = new System.Drawing.Point(128, 48);
			this.uxZrapport.Name = "uxZrapport";
			this.uxZrapport.Size = new System.Drawing.Size(104, 32);
			this.uxZrapport.TabIndex = 5;
			this.uxZrapport.Text = "Z-rapport";
			this.uxZrapport.Click += new System.EventHandler(this.uxZrapport_Click);
			// 
			// uxAvstemming
			// 
			this.uxAvstemming.Location = new System.Drawing.Point(8, 16);
			this.uxAvstemming.Name = "uxAvstemming";
			this.uxAvstemming.Size = new System.Drawing.Size(104, 32);
			this.uxAvstemming.TabIndex = 2;
			this.uxAvstemming.Text = "Avstemming";
			this.uxAvstemming.Click += new System.EventHandler(this.uxAvstemming_Click);
			// 
			// uxXrapport
			// 
			this.uxXrapport.Location = new System.Drawing.Point(8, 48);
			this.uxXrapport.Name = "uxXrapport";
			this.uxXrapport.Size = new System.Drawing.Size(104, 32);
			this.uxXrapport.TabIndex = 4;
			this.uxXrapport.Text = "X-rapport";
			this.uxXrapport.Click += new System.EventHandler(this.uxXrapport_Click);
			// 
			// uxAnnuller
			// 
			this.uxAnnuller.Enabled = false; // ikke enablet lenger!
			this.uxAnnuller.Location = new System.Drawing.Point(8, 80);
			this.uxAnnuller.Name = "uxAnnuller";
			this.uxAnnuller.Size = new System.Drawing.Size(104, 32);
			this.uxAnnuller.TabIndex = 6;
			this.uxAnnuller.Text = "Annuller siste";
			this.uxAnnuller.Click += new System.EventHandler(this.uxAnnuller_Click);
			// 
			// uxLukk
			// 
			this.uxLukk.Location = new System.Drawing.Point(72, 208);
			this.uxLukk.Name = "uxLukk";
			this.uxLukk.Size = new System.Drawing.Size(120, 24);
			this.uxLukk.TabIndex = 1;
			this.uxLukk.Text = "&Gjem admin";
			this.uxLukk.Click += new System.EventHandler(this.uxLukk_Click);
			// 
			// bTestComm
			// 
			this.bTestComm.Location = new System.Drawing.Point(128, 80);
			this.bTestComm.Name = "bTestComm";
			this.bTestComm.Size = new System.Drawing.Size(104, 32);
			this.bTestComm.TabIndex = 7;
			this.bTestComm.Text = "Test kommunikasjon";
			this.bTestComm.Click += new System.EventHandler(this.bTestComm_Click);
			// 
			// uxBettermverktoy
			// 
			this.uxBettermverktoy.Controls.Add(this.uxAnnuller);
			this.uxBettermverktoy.Controls.Add(this.uxXrapport);
			this.uxBettermverktoy.Controls.Add(this.uxAvstemming);
			this.uxBettermverktoy.Controls.Add(this.uxDaglOmsetn);
			this.uxBettermverktoy.Controls.Add(this.uxZrapport);
			this.uxBettermverktoy.Controls.Add(this.bTestComm);
			this.uxBettermverktoy.Location = new System.Drawing.Point(8, 240);
			this.uxBettermverktoy.Name = "uxBettermverktoy";
			this.uxBettermverktoy.Size = new System.Drawing.Size(240, 120);
			this.uxBettermverktoy.TabIndex = 10;
			this.uxBettermverktoy.TabStop = false;
			this.uxBettermverktoy.Text = "Betalingsterminalverktøy";
			// 
			// fileWatcher
			// 
			this.fileWatcher.EnableRaisingEvents = true;
			this.fileWatcher.Filter = "*.rq";
			this.fileWatcher.NotifyFilter = ((System.IO.NotifyFilters)(((System.IO.NotifyFilters.Attributes | System.IO.NotifyFilters.LastWrite) 
				| System.IO.NotifyFilters.CreationTime)));
			this.fileWatcher.SynchronizingObject = this;
			this.fileWatcher.Changed += new System.IO.FileSystemEventHandler(this.fileWatcher_Changed);
			// 
			// niBankterm
			// 
			this.niBankterm.ContextMenu = this.cmContext;
			this.niBankterm.Icon = ((System.Drawing.Icon)(resources.GetObject("niBankterm.Icon")));
			this.niBankterm.Text = "Bankterminal";
			this.niBankterm.Visible = true;
			// 
			// cmContext
			// 
			this.cmContext.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuAktiverLogg,
																					  this.mnuAvslutt});
			this.cmContext.Popup += new System.EventHandler(this.cmContext_Popup);
			// 
			// mnuAktiverLogg
			// 
			this.mnuAktiverLogg.Index = 0;
			this.mnuAktiverLogg.Text = "Aktiver logging";
			this.mnuAktiverLogg.Click += new System.EventHandler(this.mnuAktiverLogg_Click);
			// 
			// mnuAvslutt
			// 
			this.mnuAvslutt.Index = 1;
			this.mnuAvslutt.Text = "Avslutt";
			this.mnuAvslutt.Click += new System.EventHandler(this.mnuAvslutt_Click);
			// 
			// SteriaApp
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(256, 365);
			this.Controls.Add(this.uxLukk);
			this.Controls.Add(this.memo);
			this.Controls.Add(this.uxBettermverktoy);
			this.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SteriaApp";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "SteriaApp 1.1.4";
			this.Activated += new System.EventHandler(this.SteriaApp_Activated);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SteriaApp_Closing);
			this.Load += new System.EventHandler(this.SteriaApp_Load);
			this.uxBettermverktoy.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.fileWatcher)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void Admin(short code)
		{
			// Hides the tools and turns uxLukk into a cancel button before the call. A nonzero
			// return means the request did not start, so the idle state is restored at once;
			// otherwise steria_OnSteriaReturn restores it.
			SetInteractiveState(false);
			int retval;
			retval =steria.startAdmin( code );
			if(retval != 0)
			{
				memo.AppendText("Feil fra steria.startAdmin: \r\n"+
					retval+" : "+SECode.Error2Descr(retval)+"\r\n\r\n");
				SetInteractiveState(true);
			}
		}

		//-------------------------------------

		private void uxAvstemming_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Manuell avstemming",false);
			// Only reconciliation hides the window afterwards when admin was opened by the caller.
			// The report buttons keep it visible.
			if (AdminFraMelrefen)
				skjulVedReturn = true;
			Admin((short)SECode.AdmCode.Avstemming);
		}

		//-------------------------------------

		private void uxXrapport_Click(object sender, System.EventArgs e)
		{
			AddToLogg("X-Rapport",false);
			if (AdminFraMelrefen)
				skjulVedReturn = false;
			Admin(12598);
		}
		//-------------------------------------

		private void uxZrapport_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Z-Rapport",false);
			if (AdminFraMelrefen)
				skjulVedReturn = false;
			Admin(12599);
		}
		//-------------------------------------
		private void uxDaglOmsetn_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Daglig omsetning",false);
			if (AdminFraMelrefen)
				skjulVedReturn = false;
			Admin(12601);
		}
		//-------------------------------------

		private void uxAnnuller_Click(object sender, System.EventArgs e)
		{
			AddToLogg("Annuller transaksjon",false);
			steria.startTransaction(TRANS_ANNULER,100,0,MODUS_SIMULER,"SYS",0,"000000");
		}

		//-------------------------------------

		private void bTestComm_Click(object sender, System.EventArgs e)
		{
			int retval;
			retval = steria.startTestCom();

			// Error2Descr turns the returned code into text, with 0 reading as OK.
			AddToLogg("--- Test : "+retval+" > "+SECode.Error2Descr(retval),true);
		}

		//-------------------------------------

		private void uxLukk_Click(object sender, System.EventArgs e)
		{
			// While the terminal is busy, the button asks it to cancel and stays disabled until
			// steria_OnSteriaReturn re-enables it. Otherwise it answers the caller with '0' and no
			// text, then hides.
			if (steria.isInBankMode==1)
			{
				memo.AppendText("Ber betalingsterminalen om å avbryte\r\n");
				steria.cancelRequest();
				uxLukk.Enabled=false;
			}
			else if (uxLukk.Text == "&Gjem admin")
			{
				sendToMelrefen("0","");
				Skjul();
			}
		}
		//-------------------------------------

		private void mnuAvslutt_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void mnuAktiverLogg_Click(object sender, System.EventArgs e)
		{
			if (LoggingAktivert())
				DeaktiverLogging();
			else
				AktiverLogging();
		}

		private void cmContext_Popup(object sender, System.EventArgs e)
		{
			// The label follows the marker file each time the menu opens.
			if (LoggingAktivert())
				mnuAktiverLogg.Text = "Stopp logging";
			else
				mnuAktiverLogg.Text = "Start logging";
		}
		//-------------------------------------

		private void SteriaReturn()
		{
			SteriaReturnDelegate d = new SteriaReturnDelegate(steria_OnSteriaReturn);
			// BeginInvoke runs the handler on the form's thread, so it can touch controls
			// whichever thread raised the event. It returns without waiting.
			this.BeginInvoke(d);
		}
		
		//-------------------------------------

		private void SteriaStatus()
		{
			SteriaReturnDelegate d = new SteriaReturnDelegate(steria_OnSteriaStatus);
			this.BeginInvoke(d);
		}
	
		//-------------------------------------

		private void steria_OnSteriaReturn()
		{
			string PrintNormal=steria.printNormal;
			string Description;
			
			// result == 32 : OK
			if (steria.result==32)
			{
				AddToLogg("Transaksjonen ble godkjent", true);
				sendToMelrefen("0", PrintNormal);
			}
				// result == 33 : Avvist
			else if (steria.result==33)
			{
				AddToLogg("Transaksjonen ble avvist - "+PrintNormal, true);
				sendToMelrefen("1",PrintNormal);
			}
			else
			{
				Description="OnSteriaReturn: Ukjent resultat: "+steria.result;
				AddToLogg(Description, true);
				sendToMelrefen("1",Description);
			}
			// Restored for every outcome. uxLukk is re-enabled here after a cancel had disabled
			// it.
			SetInteractiveState(true);
			uxLukk.Enabled=true;
			if (skjulVedReturn)
			{
				// Cleared before hiding so that a later answer does not hide the window again.
				skjulVedReturn=false;
				Skjul();
			}
		}

		//-------------------------------------
		private void steria_OnSteriaStatus()
		{
			memo.AppendText(steria.display+"\r\n");
		}

		private void fileWatcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			
			string ca = e.FullPath;
			bool gotIt = false;
			string line=null;
			int cntr = 0;
			// Gives the writer a second to finish. A missing file is retried, and after the third
			// FileNotFoundException the event is dropped; other read errors are not caught here.
			Thread.Sleep(1000);
			do
			{
				try
				{
					StreamReader sr = new StreamReader(ca);
					line = sr.ReadToEnd();
					sr.Close();
					gotIt = true;
				}
				catch(FileNotFoundException)
				{
					cntr++;
					if(cntr==3) return;
					Thread.Sleep(1000);
				}
			}
			while(!gotIt);
		
			// Any .rq file in the watched directory is treated as a command, not only command.rq.
			processCommand(line);
		}

		private void SettOpp()
		{
			if (System.IO.File.Exists(configFile))
			{
				// Config fil eksisterer
				LoadConfig();
			}
			else 
			{
				// Config fil eksisterer ikke
				MessageBox.Show(this,"Konfigurasjonsfilen \""+configFile+"\" mangler. Den blir nå laget med standard oppsett.","Mangler fil",MessageBoxButtons.OK,MessageBoxIcon.Warning);
				// Writes the current values, which start as printerWidth 23 and the initial
				// commandArea.
				SaveConfig();
			}
			// Slå av alle gamle triggere som ikke er over-skrevet
			if (System.IO.File.Exists(commandArea+"command.rq"))
				System.IO.File.Delete(commandArea+"command.rq");
			if (System.IO.File.Exists(commandArea+"command.tmp"))
				System.IO.File.Delete(commandArea+"command.tmp");
			if (System.IO.File.Exists(commandArea+"result.res"))
				System.IO.File.Delete(commandArea+"result.res");

			// overvåk nå det nye direktoriet.
			fileWatcher.Path=commandArea;
			LoggPath = commandArea+"\\Logg\\";
			LoggCfg = LoggPath+"Logg.cfg";
		}

		private void SaveConfig()
		{
			FileStream	str = new FileStream(configFile, FileMode.Create, FileAccess.Write);
			StreamWriter sw = new StreamWriter(str);
			sw.BaseStream.Seek(0,SeekOrigin.Begin);
			// Each line is a tag, padding, a colon and a value, for example '<PRINT>
			// :23', which LoadConfig parses back.
			sw.WriteLine("<PRINT>          :{0}",printerWidth);
			sw.WriteLine("<COMMAREA>       :{0}",commandArea);
			sw.Flush();
			str.Close();
		}

		private void LoadConfig()
		{
			FileStream	str = new FileStream(configFile, FileMode.Open, FileAccess.Read);
			StreamReader sr = new StreamReader(str);
			sr.BaseStream.Seek(0,SeekOrigin.Begin);
			string line="";
			string rest="";
			while( (line = sr.ReadLine())!=null)
			{
				// The value is everything after the first colon, so '<COMMAREA>       :C:\cmd\'
				// gives 'C:\cmd\' with its drive colon intact. A non-numeric width makes
				// short.Parse throw, and unknown tags are skipped.
				rest = line.Substring(line.IndexOf(":")+1);
				if(line.StartsWith("<PRINT>"))
					printerWidth=short.Parse(rest);
				else if(line.StartsWith("<COMMAREA>"))
					commandArea = rest;
			}
			str.Close();
		}
	
		private void Presenter()
		{
			Show();
			WindowState = FormWindowState.Normal;
			// TopMost puts the window over other windows when a command arrives.
			TopMost = true;
			this.BringToFront();
		}
		private void Skjul()
		{
			Hide();
			TopMost=false;
			WindowState = FormWindowState.Minimized;
			AdminFraMelrefen = false;
		}
	
		private void processCommand(string line)
		{	
			// Commands are semicolon-separated: 'OverfBel;150;200' gives rest = OverfBel, 150,
			// 200. The window is shown before any branch.
			string[] rest = line.Split(";".ToCharArray());
			Presenter();
			if(rest[0].Trim() == "OverfBel")
			{
				if(rest.Length != 3)
				{
					AddToLogg("Feil i kommando fra Melrefen: "+line,false);
					memo.AppendText("Feil i overførkommando\r\n");
					sendToMelrefen("1","feil i overfør");
				}
				else
				{
					int varen = int.Parse(rest[1]);
					int total = int.Parse(rest[2]);
					skjulVedReturn=true;
					SetInteractiveState(false);

					string debug="Transaksjon fra Melrefen. Totalt: "+total.ToString()+"  VareKjøp: "+varen.ToString();
					AddToLogg(debug,false);
					int	retval;
					// The second field is the purchase amount and the third is the total.
					// '150;200' starts a purchase with withdrawal for 200 with 150 as purchase,
					// while '200;200' starts a plain purchase of 200.
					if(total > varen)
					{
						retval = steria.startTransaction(TRANS_KJOP_MED_UTTAK,total,varen,MODUS_NORMAL,"SYS",0,"000000");
					}
					else
					{
						retval  = steria.startTransaction(TRANS_KJOP,total,0,MODUS_NORMAL,"SYS",0,"000000");
					}
					// Both 0 and 114 count as started; 114 is index 14, 'Trying to start new
					// transaction in bank mode'. Any other code restores the idle state and
					// answers status '1' with the error text.
					if( (retval != 0) && (retval != 114))
					{
						AddToLogg(retval+":"+SECode.Error2Descr(retval),true);
						SetInteractiveState(true);
						skjulVedReturn=false;
						sendToMelrefen("1",retval+":"+SECode.Error2Descr(retval));
					}
				}
			}
			else if(rest[0].Trim() == "Admin")
			{
				AddToLogg("Starter admin fra Melrefen",false);
				// Shows the tools for manual use. Skjul clears this flag later.
				AdminFraMelrefen = true;
				memo.Clear();
				uxBettermverktoy.Visible = true;
				Presenter();
			}
			else if(rest[0].Trim() == "Avstemming")
			{
				AddToLogg("Starter avstemming fra Melrefen",false);
				SetInteractiveState(false);
				skjulVedReturn = true;
				Admin((short)SECode.AdmCode.Avstemming);
			}
			else
			{
				AddToLogg("Ukjent kommandor fra Melrefen: "+line,false);
				MessageBox.Show("Unknown command in command file!");
				sendToMelrefen("1","ukjent kommando");
				// An unknown command is answered with status '1', and then the application ends.
				Exit();
			}
		}

		private void SetInteractiveState(bool state)
		{
			// false clears the memo, hides the tools and relabels uxLukk as a cancel button. true
			// shows the tools and restores the 'Gjem admin' text that uxLukk_Click tests.
			if (!state)
			{
				memo.Clear();
				uxBettermverktoy.Visible=false;
				uxLukk.Text="&Avbryt";
			}
			else
			{
				uxBettermverktoy.Visible = true;
				uxLukk.Text="&Gjem admin";
			}

		}
	
		private void sendToMelrefen(string Result, string PrinterText)
		{
			// Resultatfil, som inneholder svar til Melrefen på oversendt data fra Melrefen
			StreamWriter sw = File.CreateText(commandArea+"result.res");
			// The answer is the status, followed by ';' and the text when the text is non-empty,
			// for example '1;feil i overfør'. It is written before command.rq is deleted.
			sw.WriteLine( Result+ (PrinterText!="" ? ";"+PrinterText : "") );
			sw.Close();
			// Sjekk om denne fila blir slettet
			bool fOk = false;
			// Retries every second while deletion throws, for example while another process holds
			// the file open. This runs on the UI thread and blocks it until the delete succeeds.
			while(!fOk)
			{
				try
				{
					File.Delete(commandArea+"command.rq");
					fOk=true;
				}
				catch(Exception)
				{
					Thread.Sleep(1000);
				}
			}
			if (!fOk) MessageBox.Show("Får ikke slette command.rq");
		}

		private void SteriaApp_Activated(object sender, System.EventArgs e)
		{
			if(firstActivation)
			{
				firstActivation = false;
			}
		}

		private void Exit()
		{
			// Hides the tray icon first so it does not linger after exit.
			niBankterm.Visible=false;
			Application.Exit();
		}

		private void SteriaApp_Load(object sender, System.EventArgs e)
		{			
		}
	}
}
