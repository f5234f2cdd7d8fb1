// Stand-in for STERIAPAYLib, the COM library of the Steria card payment terminal.
// The terminal is a device that is not here: this class answers as it does, on a thread of its own,
// so that SteriaApp can run. On Windows the real COM reference takes its place.
using System.Threading;

namespace STERIAPAYLib
{
	public delegate void OnSteriaReturnEventHandler();
	public delegate void OnSteriaStatusEventHandler();

	public class SteriaPayApiClass
	{
		public event OnSteriaReturnEventHandler OnSteriaReturn;
		public event OnSteriaStatusEventHandler OnSteriaStatus;

		public int isInBankMode=0;
		public int result=0;
		public string printNormal="";
		public string display="";

		private bool avbrutt=false;
		private int antallKjop=0;
		private int sumKjop=0;

		// Svarer som terminalen: feil er 100 + indeksen i SECode sin tabell
		public int startTransaction(short type, int totalAmount, int purchaseAmount, short mode, string system, int nummer, string versjon)
		{
			if (isInBankMode==1)
				return 114;
			if (totalAmount <= 0)
				return 113;
			return Start("Sett inn kort", "Transaksjon: "+type+"\r\nTotalt: "+totalAmount+"\r\nVarekjøp: "+purchaseAmount+"\r\nKortutsteder: 003", totalAmount, false);
		}

		public int startAdmin(short code)
		{
			if (isInBankMode==1)
				return 114;
			string rapport;
			if (code==12592)
				rapport="Avstemming";
			else if (code==12598)
				rapport="X-rapport";
			else if (code==12599)
				rapport="Z-rapport";
			else
				rapport="Daglig omsetning";
			// Avstemming og Z-rapport starter en ny periode
			return Start("Vent", rapport+"\r\nAntall kjøp: "+antallKjop+"\r\nSum kjøp: "+sumKjop, 0, (code==12592) || (code==12599));
		}

		public int startTestCom()
		{
			return 0;
		}

		public void cancelRequest()
		{
			avbrutt=true;
		}

		public void spClose()
		{
			// Ingen port å lukke
		}

		private int Start(string melding, string kvittering, int belop, bool nyPeriode)
		{
			isInBankMode=1;
			avbrutt=false;
			new Thread(delegate()
			{
				display=melding;
				OnSteriaStatus();
				// Tid nok til å trykke "Avbryt"
				Thread.Sleep(3000);
				if (avbrutt)
				{
					result=33;
					printNormal="Avbrutt\r\n"+kvittering;
				}
				else
				{
					result=32;
					printNormal=kvittering;
					if (belop > 0)
					{
						antallKjop++;
						sumKjop+=belop;
					}
					if (nyPeriode)
					{
						antallKjop=0;
						sumKjop=0;
					}
				}
				isInBankMode=0;
				OnSteriaReturn();
			}).Start();
			return 0;
		}
	}
}
