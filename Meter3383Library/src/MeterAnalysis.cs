/*
 * Collects stream bytes, cuts them into frames and raises DataChange with a DataInformation for
 * each valid frame. A frame is 0xD5, a payload length in bytes 2 and 3, the payload from byte 4,
 * then 0x0D.
 */
using System;
using System.Collections.Generic;

namespace Meter3383Library
{
	public class MeterAnalysis
	{
		public delegate void DataChangeDelegate(DataInformation data);
		public event DataChangeDelegate DataChange;

		List<byte> dataBuff;

		public MeterAnalysis()
		{
			dataBuff = new List<byte>();
		}

		public void addByte(byte[] bytes)
		{
			dataBuff.AddRange(bytes);
			possData();
		}

		private void possData()
		{
			if (dataBuff.Count > 0)
			{
				int iIndex = dataBuff.FindIndex(o => o == 0xD5);
				if (iIndex == -1)
				{
					dataBuff.Clear();
					return;
				}
				else if (iIndex != 0)
				{
					dataBuff.RemoveRange(0, iIndex);
				}
			}
			if (dataBuff.Count > 4)
			{
				lock (this)
				{
					byte[] temp = new byte[] { dataBuff[3], dataBuff[2] };
					// Bytes 2 and 3 are swapped into temp, so on a little-endian machine byte 2 is
					// the high byte: 0x00, 0x12 gives 18, and the frame then needs 23 bytes with
					// 0x0D at index 22.
					int iLength = BitConverter.ToInt16(temp, 0);
					if (iLength < 0)
					{
						dataBuff.Clear();
						return;
					}
					if (dataBuff.Count >= iLength + 5)
					{
						// Eighteen payload bytes is the minimum because DataInformation reads
						// indices 0 to 17.
						if (dataBuff[iLength + 4] == 0x0D && iLength >= 18)
						{
							byte[] bytesFind = new byte[iLength];
							dataBuff.CopyTo(4, bytesFind, 0, bytesFind.Length);
							dataBuff.RemoveRange(0, iLength + 5);

							DataInformation data = new DataInformation(bytesFind);

							if (DataChange != null) { DataChange(data); }
						}
						else
						{
							// A bad frame is discarded whole.
							dataBuff.RemoveRange(0, iLength + 5);
						}
						// The rest of the buffer is scanned again, so every frame that arrived in
						// the same call is decoded now.
						possData();
					}
				}
			}
		}
	}
}
