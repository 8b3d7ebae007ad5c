/*
 * Turns one frame payload from a meter into display text, numbers and indicator flags. The
 * constructor reads bytes 0 to 17 by fixed index. Bytes 7 to 11 give the digits of the first
 * reading, and bytes 4 and 0 to 3 give those of the second. Byte 5 holds the point position for
 * the first reading plus more flags, and bytes 6 and 12 to 17 are unpacked bit by bit or matched
 * as codes. Some decoders set fields that later steps read, so the call order in the constructor
 * matters, and each frame builds a new instance whose properties start false, zero or at the
 * enum's zero member.
 */
using System;

namespace Meter3383Library
{
	public class DataInformation
	{
		/// <summary>
		/// Set by DecimalPointPosition from byte 5; 0 means no point, otherwise it is the count of
		/// characters that mainData places before the point.
		/// </summary>
		private int decimalPointPosition = 0;
		/// <summary>
		/// Sign of the first reading, from bit 6 of byte 6 via Analysis6.
		/// </summary>
		private bool Minus2 = false;
		/// <summary>
		/// Sign of the second reading, set through Messageshow when byte 4 holds the flag form of
		/// its digit code.
		/// </summary>
		private bool Minus3 = false;

		/// <summary>
		/// Reading text with sign and point, built in the constructor; it holds no digits when no
		/// code matched.
		/// </summary>
		public string ShowData1 { private set; get; }
		public string ShowData2 { private set; get; }

		/// <summary>
		/// Parsed from ShowData1, or 100000 when that text is empty or holds an L.
		/// </summary>
		public float Data1 { private set; get; }
		public float Data2 { private set; get; }

		/// <summary>
		/// Taken from bit 2 of byte 6 only; the reading texts take their signs from Minus2 and
		/// Minus3.
		/// </summary>
		public bool Minus1 { private set; get; }


		public bool AUTO { private set; get; }
		public bool ZERO { private set; get; }
		public bool KeyP { private set; get; }
		public bool MAX1 { private set; get; }
		public bool HOLD { private set; get; }
		public bool MIN1 { private set; get; }
		public bool T1_2 { private set; get; }
		public bool T2_2 { private set; get; }
		public bool MIN2 { private set; get; }
		public bool MAX2 { private set; get; }
		public bool T1_1 { private set; get; }
		public bool T2_1 { private set; get; }
		public bool AC { private set; get; }
		public bool DC { private set; get; }
		public bool PowerIcon { private set; get; }
		public bool CapitalM1 { private set; get; }
		public bool CapitalM2 { private set; get; }
		public bool CapitalM3 { private set; get; }

		public bool LowercaseM1 { private set; get; }
		public bool LowercaseM2 { private set; get; }
		public bool LowercaseM3 { private set; get; }

		public bool CapitalK1 { private set; get; }
		public bool CapitalK2 { private set; get; }
		public bool CapitalK3 { private set; get; }

		public bool Hz1 { private set; get; }
		public bool Hz2 { private set; get; }
		public bool TRMS { private set; get; }
		public bool Diode { private set; get; }
		public bool Beep { private set; get; }

		public bool Lowercaseμ1 { private set; get; }
		public bool Lowercaseμ2 { private set; get; }

		public bool LowercaseN { private set; get; }
		public bool CapitalF { private set; get; }

		public bool Celsius1 { private set; get; }
		public bool Celsius2 { private set; get; }
		public bool Fahrenheit1 { private set; get; }
		public bool Fahrenheit2 { private set; get; }

		public bool Percentage1 { private set; get; }
		public bool Percentage2 { private set; get; }

		public bool CapitalV { private set; get; }
		public bool Omega { private set; get; }
		public bool Electricity { private set; get; }
		public bool CapitalA { private set; get; }
		public bool Bluetooth { private set; get; }

		/// <summary>
		/// Set from byte 16 by Analysis16; stays MODE_1000A, the enum's value 0, when that byte
		/// matches none of its codes.
		/// </summary>
		public Main main { private set; get; }

		/// <summary>
		/// Chosen from byte 17 only when main is MODE_RBD.
		/// </summary>
		public Sub sub { private set; get; }

		/// <summary>
		/// Expects at least 18 bytes; a shorter array throws IndexOutOfRangeException at the first
		/// missing index.
		/// </summary>
		public DataInformation(byte[] databyte)
		{
			// Runs before the sign checks below because it sets Minus2.
			Analysis6(databyte[6]);
			// Each call maps one byte to a character and, through Messageshow, also sets the flag
			// tied to that byte's index.
			string data1 = AnalysisData1(databyte[7], 7) + AnalysisData1(databyte[8], 8) + AnalysisData1(databyte[9], 9) +
					AnalysisData1(databyte[10], 10) + AnalysisData1(databyte[11], 11);
			// Byte 4 uses the first digit table and sets Minus3; bytes 0 to 3 use the second
			// table, whose codes can carry their own leading point, so this text gets no inserted
			// point.
			string data2 = AnalysisData1(databyte[4], 4) + AnalysisData2(databyte[0]) + AnalysisData2(databyte[1]) +
					AnalysisData2(databyte[2]) + AnalysisData2(databyte[3]);

			// Must run before mainData, which reads the position stored here.
			DecimalPointPosition(databyte[5]);

			string tempData1 = mainData(data1);

			if (Minus2)
				ShowData1 = "-" + tempData1;
			else
				ShowData1 = tempData1;

			if (Minus3)
				ShowData2 = "-" + data2;
			else
				ShowData2 = data2;
			// A fixed culture makes the parse independent of the machine's locale; text with an L,
			// or empty text, gets 100000 instead.
			if (ShowData1 != "" && !ShowData1.Contains("L"))
				Data1 = float.Parse(ShowData1, new System.Globalization.CultureInfo("zh-CN"));
			else
				Data1 = 100000;

			if (ShowData2 != "" && !ShowData2.Contains("L"))
				Data2 = float.Parse(ShowData2, new System.Globalization.CultureInfo("zh-CN"));
			else
				Data2 = 100000;

			// Byte 5 is read a second time here, for its high four bits.
			Analysis5(databyte[5]);
			Analysis12(databyte[12]);
			Analysis13(databyte[13]);
			Analysis14(databyte[14]);
			Analysis15(databyte[15]);

			// Analysis16 must run before Analysis17, which checks main.
			Analysis16(databyte[16]);
			Analysis17(databyte[17]);


		}
		/// <summary>
		/// 数据解析
		/// </summary>
		private string AnalysisData1(byte b, int i)
		{
			string s = "";
			bool flag = false;
			// A zero or unmatched byte gives an empty string but still reaches Messageshow with
			// flag false, clearing the flag for its index.
			if (b != 0)
			{
				switch (b)
				{
					case (0xFA):
						s = "0";
						break;
					case (0x0A):
						s = "1";
						break;
					case (0xBC):
						s = "2";
						break;
					case (0x9E):
						s = "3";
						break;
					case (0x4E):
						s = "4";
						break;
					case (0xD6):
						s = "5";
						break;
					case (0xF6):
						s = "6";
						break;
					case (0x8A):
						s = "7";
						break;
					case (0xFE):
						s = "8";
						break;
					case (0xDE):
						s = "9";
						break;
					case (0x70):
						s = "L";
						break;

					// These cases give the same characters as the group above but also raise flag.
					case (0xFB):
						flag = true;
						s = "0";
						break;
					case (0x0B):
						flag = true;
						s = "1";
						break;
					case (0xBD):
						flag = true;
						s = "2";
						break;
					case (0x9F):
						flag = true;
						s = "3";
						break;
					case (0x4F):
						flag = true;
						s = "4";
						break;
					case (0xD7):
						flag = true;
						s = "5";
						break;
					case (0xF7):
						flag = true;
						s = "6";
						break;
					case (0x8B):
						flag = true;
						s = "7";
						break;
					case (0xFF):
						flag = true;
						s = "8";
						break;
					case (0xDF):
						flag = true;
						s = "9";
						break;
					case (0x71):
						flag = true;
						s = "L";
						break;

				}
			}
			Messageshow(i, flag);
			return s;
		}

		/// <summary>
		/// Routes the flag from AnalysisData1 to the property for that byte index: 4 sets Minus3,
		/// and 7 to 11 set ZERO, KeyP, MAX1, HOLD and MIN1; any other index is ignored.
		/// </summary>
		private void Messageshow(int i, bool flag)
		{
			switch (i)
			{
				case 4:
					Minus3 = flag;
					break;
				case 7:
					ZERO = flag;
					break;
				case 8:
					KeyP = flag;
					break;
				case 9:
					MAX1 = flag;
					break;
				case 10:
					HOLD = flag;
					break;
				case 11:
					MIN1 = flag;
					break;
			}
		}

		/// <summary>
		/// Second digit table, for bytes 0 to 3. It has no flag form, and codes in its second group
		/// return the digit with a leading point, so a point travels with the digit after it. Zero
		/// or an unmatched byte gives an empty string.
		/// </summary>
		private string AnalysisData2(byte b)
		{
			var s = "";
			if (b != 0)
			{
				switch (b)
				{
					case (0x7):
						s = "L";
						break;
					case (0x17):
						s = ".L";
						break;
					case (0xAF):
						s = "0";
						break;
					case (0xA0):
						s = "1";
						break;
					case (0xCB):
						s = "2";
						break;
					case (0xE9):
						s = "3";
						break;
					case (0xE4):
						s = "4";
						break;
					case (0x6D):
						s = "5";
						break;
					case (0x6F):
						s = "6";
						break;
					case (0xA8):
						s = "7";
						break;
					case (0xEF):
						s = "8";
						break;
					case (0xED):
						s = "9";
						break;

					case (0xBF):
						s = ".0";
						break;
					case (0xB0):
						s = ".1";
						break;
					case (0xDB):
						s = ".2";
						break;
					case (0xF9):
						s = ".3";
						break;
					case (0xF4):
						s = ".4";
						break;
					case (0x7D):
						s = ".5";
						break;
					case (0x7F):
						s = ".6";
						break;
					case (0xB8):
						s = ".7";
						break;
					case (0xFF):
						s = ".8";
						break;
					case (0xFD):
						s = ".9";
						break;
				}
			}
			return s;
		}

		/// <summary>
		/// 解析小数位置
		/// </summary>
		private void DecimalPointPosition(byte b)
		{
			// Convert.ToString(b, 2) drops leading zeros, so the last character is bit 0.
			var charArray = Convert.ToString(b, 2).ToCharArray();

			// Walks up from bit 0, stops at the lowest set bit and stores its bit number plus one.
			// For 0x04, text "100": bits 0 and 1 are 0 and bit 2 is 1, so the position is 3. A
			// zero byte has no 1 and leaves the position at 0.
			int index = 1;
			for (int i = charArray.Length - 1; i >= 0; i--)
			{
				if (charArray[i] == '1')
				{
					decimalPointPosition = index;
					break;
				}
				index++;
			}
		}

		/// <summary>
		/// Maps bits 4 to 7 of byte 5 to T1_2, T2_2, MIN2 and MAX2. The length of the binary text
		/// finds the highest set bit, and the leading characters give the bits below it.
		/// </summary>
		private void Analysis5(byte b)
		{
			// A zero byte skips every assignment, so the four flags keep their initial false.
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				// A length of four or less means only bits 0 to 3, the point-position bits, are
				// set, so all four flags are cleared.
				if (charArray.Length > 4)
				{
					// The case number is the highest set bit minus 3, and flags for bits above it
					// are cleared. For 0xA2, text "10100010" (length 8, case 4): MAX2 is true,
					// charArray[1] is bit 6 so MIN2 is false, charArray[2] is bit 5 so T2_2 is
					// true, and charArray[3] is bit 4 so T1_2 is false.
					switch (charArray.Length - 4)
					{
						case 1:
							T1_2 = true;
							MIN2 = false;
							MAX2 = false;
							T2_2 = false;
							break;
						case 2:
							T2_2 = true;
							MAX2 = false;
							MIN2 = false;
							if (charArray[1] == '1')
								T1_2 = true;
							else
								T1_2 = false;
							break;
						case 3:
							MIN2 = true;
							MAX2 = false;
							if (charArray[2] == '1')
								T1_2 = true;
							else
								T1_2 = false;
							if (charArray[1] == '1')
								T2_2 = true;
							else
								T2_2 = false;
							break;
						case 4:
							MAX2 = true;
							if (charArray[3] == '1')
								T1_2 = true;
							else
								T1_2 = false;
							if (charArray[2] == '1')
								T2_2 = true;
							else
								T2_2 = false;
							if (charArray[1] == '1')
								MIN2 = true;
							else
								MIN2 = false;
							break;
					}
				}
				else
				{
					MAX2 = false;
					MIN2 = false;
					T2_2 = false;
					T1_2 = false;
				}
			}
		}

		/// <summary>
		/// Unpacks byte 6: bit 0 AUTO, 1 T1_1, 2 Minus1, 3 T2_1, 4 AC, 5 DC, 6 Minus2, 7 PowerIcon.
		/// </summary>
		private void Analysis6(byte b)
		{
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				for (int i = charArray.Length - 1; i >= 0; i--)
				{
					// The switch value is the bit number counted from bit 0. For 0x05, text "101":
					// bit 0 sets AUTO, bit 1 clears T1_1 and bit 2 sets Minus1. Bits above the
					// highest set bit are not visited, so their flags keep their initial false.
					switch (charArray.Length - 1 - i)
					{
						case 0:
							if (charArray[i] == '1')
								AUTO = true;
							else
								AUTO = false;
							break;
						case 1:
							if (charArray[i] == '1')
								T1_1 = true;
							else
								T1_1 = false;
							break;
						case 2:
							if (charArray[i] == '1')
								Minus1 = true;
							else
								Minus1 = false;
							break;
						case 3:
							if (charArray[i] == '1')
								T2_1 = true;
							else
								T2_1 = false;
							break;
						case 4:
							if (charArray[i] == '1')
								AC = true;
							else
								AC = false;
							break;
						case 5:
							if (charArray[i] == '1')
								DC = true;
							else
								DC = false;
							break;
						case 6:
							if (charArray[i] == '1')
								Minus2 = true;
							else
								Minus2 = false;
							break;
						case 7:
							if (charArray[i] == '1')
								PowerIcon = true;
							else
								PowerIcon = false;
							break;
					}

				}

			}
		}

		/// <summary>
		/// Unpacks byte 12 the same way as Analysis6; bits 0 and 4 have no case and are ignored,
		/// and a zero byte clears the six flags explicitly.
		/// </summary>
		private void Analysis12(byte b)
		{
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				for (int i = charArray.Length - 1; i >= 0; i--)
				{
					switch (charArray.Length - 1 - i)
					{
						case 1:
							if (charArray[i] == '1')
								CapitalM3 = true;
							else
								CapitalM3 = false;
							break;
						case 2:
							if (charArray[i] == '1')
								CapitalK3 = true;
							else
								CapitalK3 = false;
							break;
						case 3:
							if (charArray[i] == '1')
								Hz2 = true;
							else
								Hz2 = false;
							break;
						case 5:
							if (charArray[i] == '1')
								TRMS = true;
							else
								TRMS = false;
							break;
						case 6:
							if (charArray[i] == '1')
								Diode = true;
							else
								Diode = false;
							break;
						case 7:
							if (charArray[i] == '1')
								Beep = true;
							else
								Beep = false;
							break;
					}
				}
			}
			else
			{
				Beep = false;
				Diode = false;
				TRMS = false;
				Hz2 = false;
				CapitalK3 = false;
				CapitalM3 = false;
			}
		}

		/// <summary>
		/// Unpacks byte 13 the same way; bit 4 has no case, and a zero byte clears the seven flags.
		/// </summary>
		private void Analysis13(byte b)
		{
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				for (int i = charArray.Length - 1; i >= 0; i--)
				{
					switch (charArray.Length - 1 - i)
					{
						case 0:
							if (charArray[i] == '1')
								LowercaseM3 = true;
							else
								LowercaseM3 = false;
							break;
						case 1:
							if (charArray[i] == '1')
								Lowercaseμ2 = true;
							else
								Lowercaseμ2 = false;
							break;
						case 2:
							if (charArray[i] == '1')
								LowercaseN = true;
							else
								LowercaseN = false;
							break;
						case 3:
							if (charArray[i] == '1')
								CapitalF = true;
							else
								CapitalF = false;
							break;
						case 5:
							if (charArray[i] == '1')
								Celsius2 = true;
							else
								Celsius2 = false;
							break;
						case 6:
							if (charArray[i] == '1')
								Fahrenheit2 = true;
							else
								Fahrenheit2 = false;
							break;
						case 7:
							if (charArray[i] == '1')
								Percentage2 = true;
							else
								Percentage2 = false;
							break;

					}
				}
			}
			else
			{
				Percentage2 = false;
				Fahrenheit2 = false;
				Celsius2 = false;
				CapitalF = false;
				LowercaseN = false;
				Lowercaseμ2 = false;
				LowercaseM3 = false;
			}
		}

		/// <summary>
		/// Unpacks byte 14; each of its eight bits maps to one flag, and a zero byte clears them
		/// all.
		/// </summary>
		private void Analysis14(byte b)
		{
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				for (int i = charArray.Length - 1; i >= 0; i--)
				{
					switch (charArray.Length - 1 - i)
					{
						case 0:
							if (charArray[i] == '1')
								LowercaseM2 = true;
							else
								LowercaseM2 = false;
							break;
						case 1:
							if (charArray[i] == '1')
								CapitalV = true;
							else
								CapitalV = false;
							break;
						case 2:
							if (charArray[i] == '1')
								CapitalM1 = true;
							else
								CapitalM1 = false;
							break;
						case 3:
							if (charArray[i] == '1')
								CapitalK1 = true;
							else
								CapitalK1 = false;
							break;
						case 4:
							if (charArray[i] == '1')
								CapitalM2 = true;
							else
								CapitalM2 = false;
							break;
						case 5:
							if (charArray[i] == '1')
								CapitalK2 = true;
							else
								CapitalK2 = false;
							break;
						case 6:
							if (charArray[i] == '1')
								Hz1 = true;
							else
								Hz1 = false;
							break;
						case 7:
							if (charArray[i] == '1')
								Omega = true;
							else
								Omega = false;
							break;
					}
				}
			}
			else
			{
				Omega = false;
				Hz1 = false;
				CapitalK2 = false;
				CapitalM2 = false;
				CapitalK1 = false;
				CapitalM1 = false;
				CapitalV = false;
				LowercaseM2 = false;
			}
		}

		/// <summary>
		/// Unpacks byte 15; each of its eight bits maps to one flag, and a zero byte clears them
		/// all.
		/// </summary>
		private void Analysis15(byte b)
		{
			if (b != 0)
			{
				var charArray = Convert.ToString(b, 2).ToCharArray();
				for (int i = charArray.Length - 1; i >= 0; i--)
				{
					switch (charArray.Length - 1 - i)
					{
						case 0:
							if (charArray[i] == '1')
								Electricity = true;
							else
								Electricity = false;
							break;
						case 1:
							if (charArray[i] == '1')
								Fahrenheit1 = true;
							else
								Fahrenheit1 = false;
							break;
						case 2:
							if (charArray[i] == '1')
								CapitalA = true;
							else
								CapitalA = false;
							break;
						case 3:
							if (charArray[i] == '1')
								Percentage1 = true;
							else
								Percentage1 = false;
							break;
						case 4:
							if (charArray[i] == '1')
								Bluetooth = true;
							else
								Bluetooth = false;
							break;
						case 5:
							if (charArray[i] == '1')
								Celsius1 = true;
							else
								Celsius1 = false;
							break;
						case 6:
							if (charArray[i] == '1')
								LowercaseM1 = true;
							else
								LowercaseM1 = false;
							break;
						case 7:
							if (charArray[i] == '1')
								Lowercaseμ1 = true;
							else
								Lowercaseμ1 = false;
							break;
					}
				}
			}
			else
			{
				Lowercaseμ1 = false;
				LowercaseM1 = false;
				Celsius1 = false;
				Bluetooth = false;
				Percentage1 = false;
				CapitalA = false;
				Fahrenheit1 = false;
				Electricity = false;
			}
		}

		/// <summary>
		/// Matches byte 16 against eight fixed codes; any other value leaves main unchanged.
		/// </summary>
		private void Analysis16(byte b)
		{
			switch (b)
			{
				case (0xBF):
					main = Main.MODE_1000A;
					break;
				case (0xDF):
					main = Main.MODE_50A;
					break;
				case (0xEF):
					main = Main.MODE_μA;
					break;
				case (0xF7):
					main = Main.MODE_TK;
					break;
				case (0xFB):
					main = Main.MODE_Hz;
					break;
				case (0xFD):
					main = Main.MODE_RBD;
					break;
				case (0xFE):
					main = Main.MODE_mV;
					break;
				case (0x7F):
					main = Main.MODE_V;
					break;
			}
		}

		/// <summary>
		/// Byte 17 values 0 to 3 pick the sub mode only in MODE_RBD; any other value there leaves
		/// sub at None, its initial value.
		/// </summary>
		private void Analysis17(byte b)
		{
			if (main == Main.MODE_RBD)
			{
				switch (b)
				{
					case (0):
						sub = Sub.Resistance;
						break;
					case (1):
						sub = Sub.Diode;
						break;
					case (2):
						sub = Sub.Beep;
						break;
					case (3):
						sub = Sub.Cap;
						break;
				}
			}
			else
			{
				sub = Sub.None;
			}
		}

		/// <summary>
		/// For example, "12345" with position 2 becomes "12.345". Position 0 (no point bit), a
		/// position beyond the string length, or the text "0L", is left without a point.
		/// </summary>
		private string mainData(string data)
		{
			if (((data.Length > 0) && (decimalPointPosition > 0) && (data.Length >= decimalPointPosition)) && (data != "0L"))
			{
				data = data.Insert(decimalPointPosition, ".");
			}
			return data;
		}
	}
}
