/*
 * Turns numeric codes returned by the payment terminal library into English text, and pulls a
 * trailing number out of a printNormal string. Error2Descr looks up the ect table by the last two
 * decimal digits of the code. Result2Descr and Accum2Descr match a few fixed values instead.
 */
namespace SteriaApp
{
	/// <summary>
	/// Oversetter kodene som kan returneres av Steria fra int til tekst
	/// </summary>
	public class SECode
	{
		// Oversetting til tekst
		public static string Error2Descr(int val)
		{
			// Zero and every negative value count as success and return the OK text.
			if((val == 0) || (val <0)) return "Returned: OK" ;
			if(val < 0) return "";
			// For a positive code, only the last two decimal digits choose the text. For example,
			// 114 gives idx 14 and 'Trying to start new transaction in bank mode', and 1205 gives
			// idx 5.
			int	idx =val % 100;
			string retval;
			// The table holds entries 0 to 28, so idx 29 to 99 yields 'Unknown errorcode'.
			if((idx<0) || (idx>28))
				retval="Unknown errorcode";
			else
				retval = ect[val % 100];
			return retval;
		}

		// Oversetting til tekst
		public static string Result2Descr(int val)
		{
			if(val== 32) return "Transaction approved";
			if(val== 33) return "Transaction rejected";
			return "Incorrect use of a function (Result2Descr)";
		}

		// Oversetting til tekst
		public static string Accum2Descr(int val)
		{
			if(val== 32) return "Approved online";
			if(val== 33) return "Approved offline";
			if(val== 48) return "Rejected for financial transaction, ok for administrative transaction";
			return "Incorrect use of a function (Accum2Descr)";
		}

		public enum AdmCode
		{
			Avstemming = 12592
		}

		/// <summary>
		/// Each entry's position is its code modulo 100, so inserting or removing an entry shifts
		/// the meaning of every later one.
		/// </summary>
		private static string[] ect = 
			{"Com port not found",										//00
				"Error during open of com port",							//01
				"Error during setup of com port",							//02
				"Error during setting up config parameters",				//03
				"Error during setting config parameters",					//04
				"Error during setting event mask to be monitored by communication device",	//05
				"Startup of communication thread failed",					//06
				"Com port not initialized",									//07
				"Illegal application version (must be 6 characters)",		//08
				"Com port initialized before",								//09
				"Close called when in bank mode",							//10
				"Illegal transaction type",									//11
				"Illegal mode value",										//12
				"Illegal amount",											//13
				"Trying to start new transaction in bank mode",				//14
				"Illegal administration code",								//15
				"Cancel called before for this transaction",				//16
				"No response received on previous request",					//17
				"Illegal com port",											//18
				"Protocol is not running",									//19
				"Error during sending of data",								//20
				"Error during receiving of data",							//21
				"Error during reading of data",								//22
				"Communication with payment terminal is lost",				//23
				"Timeout waiting for ACK from payment terminal",			//24
				"NACK received from terminal, maximum number of retries reached",//25
				"General error",											//26
				"Communication error(f.ex. parity error, framing error, etc.)",//27
				"Cancel called when not in bank mode"};						//28

		/// <summary>
		/// Dekoder Steria sine "printNormal" verdier for å kunne skjønne hvilke kortselskap som er benyttet
		/// </summary>
		/// <param name="printNormal">String med gyldig printNormal</param>
		/// <returns>Tallet i "print"-stringen, eller -1 om det ikke er et tall</returns>
		public static int DecodePrintNormal(string printNormal)
		{
			// Takes the last three characters, so '...023' gives 23. This call sits outside the
			// try, so a null string or one shorter than three characters throws instead of
			// returning -1.
			string kortselskap = printNormal.Substring(printNormal.Length-3,3);
			int verdi = -1;
			try 
			{
				// A tail such as 'X23' makes Parse throw and the method returns -1. A sign is
				// accepted, so '-12' yields -12.
				verdi = int.Parse(kortselskap);
			}
			catch (System.Exception)
			{
				return verdi;
			}
			return verdi;
		}

	}
}
