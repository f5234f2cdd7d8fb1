/*
 * Checks that SECode turns the terminal's error, result and accumulator codes into English text at
 * the edges of its tables: 0 and -1 both read as OK, 128 is still a known error while 129 is not,
 * and a code outside the result or accumulator table gives an "Incorrect use of a function" text.
 */
using NUnit.Framework;

namespace SteriaApp.Tests
{
	/// <summary>
	/// Kodene fra Steria oversatt til tekst, med grensene i tabellen
	/// </summary>
	[TestFixture]
	public class SECodeTest
	{
		[Test]
		public void Oversetting()
		{
			Assert.AreEqual("Returned: OK", SECode.Error2Descr(0));
			Assert.AreEqual("Returned: OK", SECode.Error2Descr(-1));
			Assert.AreEqual("Illegal amount", SECode.Error2Descr(113));
			Assert.AreEqual("Cancel called when not in bank mode", SECode.Error2Descr(128));
			Assert.AreEqual("Unknown errorcode", SECode.Error2Descr(129));
			Assert.AreEqual("Transaction approved", SECode.Result2Descr(32));
			Assert.AreEqual("Transaction rejected", SECode.Result2Descr(33));
			Assert.AreEqual("Incorrect use of a function (Result2Descr)", SECode.Result2Descr(0));
			Assert.AreEqual("Approved online", SECode.Accum2Descr(32));
			Assert.AreEqual("Approved offline", SECode.Accum2Descr(33));
			Assert.AreEqual("Rejected for financial transaction, ok for administrative transaction", SECode.Accum2Descr(48));
			Assert.AreEqual("Incorrect use of a function (Accum2Descr)", SECode.Accum2Descr(0));
			// DecodePrintNormal reads the card issuer number from receipt text and gives -1 when
			// the text holds none, as in a cancelled receipt.
			Assert.AreEqual(3, SECode.DecodePrintNormal("Kortutsteder: 003"));
			Assert.AreEqual(-1, SECode.DecodePrintNormal("Avbrutt"));
		}
	}
}
