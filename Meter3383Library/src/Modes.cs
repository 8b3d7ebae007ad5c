/*
 * Modes that DataInformation picks from bytes 16 and 17.
 */
namespace Meter3383Library
{
	public enum Main
	{
		MODE_1000A = 0, MODE_50A, MODE_TK, MODE_RBD, MODE_mV,
		MODE_V, MODE_Hz, MODE_μA,
	}

	public enum Sub
	{
		None = 0, Resistance, Diode, Beep, Cap
	}
}
