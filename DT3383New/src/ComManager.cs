/*
 * Owns one serial port at 115200 baud, 8 data bits, no parity and one stop bit. WriteData turns
 * space-separated hex text into bytes and writes them. Each DataReceived event reads whatever is
 * waiting and passes it to fp_RxDataInd. OpenPort must succeed before any write or read, and a
 * failure to open is reported through DisplayMsgCallback instead of being thrown.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace DT_3383New
{
    public enum MsgType
    {
        Info,
    }

    /// <summary>
    /// The serial port of the Bluetooth LE dongle: writes CMDBT's hex commands and hands every
    /// read to fp_RxDataInd.
    /// </summary>
    public class ComManager
    {
        public enum TransmissionType
        {
            Hex,
        }

        public delegate void FP_ReceiveDataInd(byte[] data, uint length);

        public FP_ReceiveDataInd fp_RxDataInd;

        public MainWindow.DisplayMsgDelegate DisplayMsgCallback;

        public TransmissionType CurrentTransmissionType { get; set; }

        public SerialPort comPort;

        public ComManager(string portName)
        {
            comPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            comPort.DataReceived += comPort_DataReceived;
        }

        public bool OpenPort()
        {
            try
            {
                comPort.Open();
                return true;
            }
            catch (Exception ex)
            {
                if (DisplayMsgCallback != null)
                {
                    DisplayMsgCallback(MsgType.Info, string.Format("Open {0} Failed! {1}", comPort.PortName, ex.Message));
                }
                return false;
            }
        }

        public void ClosePort()
        {
            comPort.Close();
        }

        /// <summary>
        /// Sends space-separated hex text such as "01 05 FE 00" as its bytes.
        /// </summary>
        public void WriteData(string data)
        {
            // RemoveEmptyEntries lets doubled spaces through, so "01  05" still gives two bytes; a
            // token that isn't hex makes Convert.ToByte throw before anything is written.
            byte[] bytes = data.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Convert.ToByte(s, 16)).ToArray();
            comPort.Write(bytes, 0, bytes.Length);
        }

        private void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[comPort.BytesToRead];
            int length = comPort.Read(data, 0, data.Length);
            // Read can return fewer bytes than BytesToRead reported, so the buffer is trimmed to
            // the count actually read before it is handed on with that same length.
            Array.Resize(ref data, length);
            if (fp_RxDataInd != null)
            {
                fp_RxDataInd(data, (uint)length);
            }
        }
    }
}
