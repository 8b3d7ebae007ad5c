/*
 * Builds the spaced-hex command strings sent to a Bluetooth LE dongle and decodes the event
 * packets it returns. Received bytes go into commParser through EnQueueData. Prase then pulls
 * complete packets out one at a time and hands each to DisplayRxCmd. DisplayRxCmd reads the fields
 * with DataUtils, using one running offset into the packet data, and raises the matching callback:
 * connect, disconnect, device list, named device, or notification value. The parser keeps a partly
 * received packet between calls, so bytes may arrive in any chunking. Nothing is decoded until
 * Prase is called, and every callback runs on the thread that calls it.
 */
namespace DT_3383New
{
  using System;
  using System.Collections.Generic;
  using System.Text.RegularExpressions;

  using System.Text;
  using System.Windows;

  /// <summary>
  /// The On callbacks are plain delegate fields rather than events, so assigning one replaces any
  /// earlier handler, and each is checked for null before it is called.
  /// </summary>
  public class CMDBT
  {
    public delegate void BLEDisConnect(ConnectInfo tmpDisconnectInfo);
    public delegate void BLEConnect(ConnectInfo tmpConnectInfo);
    public delegate void BleScanCancel();
    public delegate void DataReceived(byte[] buffer);
    public delegate void AddSlaveDevice(LinkSlave linkSlave);
    public BLEConnect OnBleConnectNotify;
    public BLEDisConnect OnBleDisConnectNotify;
    public BleScanCancel OnBleScanCancelNotify;
    public DataReceived OnBleDataRecevied;
    public AddSlaveDevice OnAddBleDevice;

    /// <summary>
    /// Inserts the handle low byte first as lowercase two-digit hex; for example 0x1234 gives "...
    /// 06 34 12 ..." and 0x00AB gives "ab 00".
    /// </summary>
    public static string BTWriteChar(ushort handle = 0)
    {
      byte handle_hi = (byte)((handle >> 8) & 0xff);
      byte handle_lo = (byte)(handle & 0xff);

      string handle_hiStr = Convert.ToString(handle_hi, 16).PadLeft(2, '0');
      string handle_lowStr = Convert.ToString(handle_lo, 16).PadLeft(2, '0');

      return string.Format("01 92 FD 06 {0} {1} 15 00 01 00", handle_lowStr, handle_hiStr);
    }

    public static string BTInit =
      "01 00 FE 26 08 05 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00 ";

    public static string BTScan = "01 04 FE 03 03 01 00";

    public static string BTScanCancel = "01 05 FE 00";

    /// <summary>
    /// Appends the address type as two decimal digits, then the address bytes in reverse; for
    /// example Public (0) with addrBDA "FF:EE:DD:CC:BB:AA" gives "01 09 FE 09 00 00 00 AA BB CC DD
    /// EE FF", least significant byte first, the order UnloadDeviceAddr reads.
    /// </summary>
    public static string BTEstablish(LinkSlave linkSlave)
    {
      string str = "01 09 FE 09 00 00";
      // If linkSlave or its addrBDA is null, the exception is swallowed and the string built so
      // far is returned, so the caller gets a shorter command rather than an error.
      try
      {
        //addrType
        str += " ";
        str += ((int)linkSlave.addrType).ToString().PadLeft(2, '0');

        string[] addrs = linkSlave.addrBDA.Split(':');
        for (int i = 0; i < addrs.Length; i++)
        {
          str += " " + addrs[addrs.Length - 1 - i];
        }
      }
      catch
      {
      }
      return str;
    }

    /// <summary>
    /// The handle goes in low byte first; handle 0x0040 gives "01 0A FE 03 40 00 13".
    /// </summary>
    public static string BTTerminateLink(ushort handle = 0)
    {
      byte connHandle_hi = (byte)((handle >> 8) & 0xff);
      byte connHandle_lo = (byte)(handle & 0xff);

      string connHandle_hiStr = Convert.ToString(connHandle_hi, 16).PadLeft(2, '0');
      string connHandle_lowStr = Convert.ToString(connHandle_lo, 16).PadLeft(2, '0');

      /* Header*/
      string str = "01 0A FE 03 ";
      /*connHandle*/
      str += connHandle_lowStr;
      str += " ";
      str += connHandle_hiStr;
      /*REASON_USER_TERMINATED*/
      str += " 13";

      return str;
    }




    /// <summary>
    /// Public so the receiving side can call EnQueueData on it; Prase drains this same instance.
    /// </summary>
    public CommParser commParser = new CommParser();

    private DataUtils dataUtils = new DataUtils();

    bool IsDebug = true;


    /// <summary>
    /// Decodes every complete packet now available. ParseData returns false only once the queue is
    /// empty, so the continue ends the loop, and an unfinished packet stays inside the parser for
    /// the next call.
    /// </summary>
    public void Prase()
    {
      byte type = 0;
      ushort cmdOpCode = 0xffff;
      ushort eventOpCode = 0xffff;
      byte length = 0;
      byte[] bytes = null;

      while (commParser.GetDataSize() != 0)
      {
        if (!commParser.ParseData(out type, out cmdOpCode, out eventOpCode, out length, out bytes))
        {
          continue;
        }


        RxDataIn rxDataIn = new RxDataIn
        {
          type = type,
          cmdOpcode = cmdOpCode,
          eventOpcode = eventOpCode,
          length = length,
          data = bytes,
        };

        // Package
        RxTxMgrData rxTxmgrData = new RxTxMgrData
        {
          rxDataIn = rxDataIn
        };

        /* END Data Processing */
        if (rxTxmgrData.rxDataIn != null)
        {
          // Passing true also renders the raw packet as hex after the fields.
          DisplayRxCmd(rxTxmgrData.rxDataIn, true);
        }


        type = 0;
        cmdOpCode = 0xffff;
        eventOpCode = 0xffff;
        length = 0;
        bytes = null;
      }
    }

    /// <summary>
    /// Reads fields in order with one shared offset, and each branch stops at the first overflow. A
    /// short packet therefore yields only the fields before the shortfall and raises no callback
    /// that needs a later field. cmdOpcode holds the event code byte, and eventOpcode is set only
    /// when that code is 0xff.
    /// </summary>
    private void DisplayRxCmd(RxDataIn rxDataIn, bool displayBytes)
    {
      string text = string.Empty;
      byte type = rxDataIn.type;
      ushort cmdOpcode = rxDataIn.cmdOpcode;
      ushort eventOpcode = rxDataIn.eventOpcode;
      byte length = rxDataIn.length;
      byte[] bytes = rxDataIn.data;

      string typeName = string.Empty;
      // Six-byte buffer that each UnloadDeviceAddr call fills with an address in wire order; a new
      // one is made for each packet.
      byte[] peerBDA = new byte[6];
      uint l;

      /* Cmd Header */
      if (type == 4)
      {
        text += string.Format("-Type\t\t: 0x{0:X2} ({1})\n-EventCode\t: 0x{2:X2} ({3})\n-Data Length\t: 0x{4:X2} ({5:D}) bytes(s)\n", type, type, cmdOpcode, cmdOpcode, length, length);
      }
      else
      {
        text += string.Format("-Type\t\t: 0x{0:X2} ({1})\n-OpCode\t\t: 0x{2:X4} ({3})\n-Data Length\t: 0x{4:X2} ({5:D}) bytes(s)\n", type, type, cmdOpcode, cmdOpcode, length, length);
      }
      int offset = 0;
      byte cByte = 0;
      ushort cUInt16 = 0;
      string cStr = string.Empty;
      bool overflow = false;





      // Only event codes 0x0e, 0x13 and 0xff are decoded; any other packet adds just the header
      // lines.
      switch (cmdOpcode)
      {
        case 0x0e:
          // The data starts with a one-byte count and a 16-bit opcode, low byte first, so bytes 01
          // 05 14 give count 1 and opcode 0x1405.
          dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
          if (overflow)
            break;
          text += string.Format(" Packets\t\t: 0x{0:X2} ({1:D})\n", cByte, cByte);


          cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
          if (overflow)
            break;

          switch (cUInt16)
          {
            // For these opcodes one more byte is read and not shown.
            case 0x2010:
            case 0x2011:
            case 0x2012:
              dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
              break;

            case 0xFC0E:
            case 0xFC0F:
            case 0xFC10:
              dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
              break;

            // After the opcode this layout is one byte, a 16-bit handle, then the byte shown as
            // RSSI: four bytes in all.
            case 0x1405:
              dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
              if (overflow)
                break;

              dataUtils.AddHandle(bytes, ref offset, out overflow, ref text);
              if (overflow)
                break;

              dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
              if (overflow)
                break;

              text += string.Format(" RSSI\t\t: 0x{0:X2} ({1:D})\n", cByte, cByte);
              break;

            default:
              break;
          }
          break;

        case 0x13:
          // Decoded only when the data is exactly five bytes: one count byte, a skipped 16-bit
          // handle, and a 16-bit completed count.
          if (length == 5)
          {
            dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
            if (overflow)
              break;
            text += string.Format(" NumOfHandles\t: 0x{0:X2} ({1:D})\n", cByte, cByte);

            /* Connection Handle*/
            dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
            if (overflow)
              break;

            dataUtils.Unload16Bits(bytes, ref offset, out cUInt16, out overflow, false);
            if (overflow)
              break;

            text += string.Format(" PktsCompleted\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);
          }
          break;

        case 0xff:
          // ParseData has already removed the two opcode bytes, so this first byte is the status
          // that later cases test.
          byte status = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
          if (!overflow)
          {
            switch (eventOpcode)
            {
              case 0x051B: // ATT ATT_HANDLE_VALUE_NOTI
                // After this header the offset is 4 (status 1, connection handle 2, PDU length 1);
                // a PDU length of 0 ends the case before any value is delivered.
                byte pduLength = dataUtils.UnloadAttMsgHeader(ref bytes, ref offset, ref text, out overflow);
                if (pduLength == 0 || overflow)
                  break;

                dataUtils.AddHandle(bytes, ref offset, out overflow, ref text);
                if (overflow)
                  break;


                {
                  // length still counts the two opcode bytes that are not in bytes, so this equals
                  // bytes.Length minus offset: everything after the attribute handle. For example,
                  // length 12 gives 10 data bytes, and with offset 6 the value is 4 bytes.
                  int len = length - 3 - offset + 1;
                  byte[] buffer = new byte[len];
                  // The copy does not move offset, so the same bytes are rendered again as colon
                  // hex below. An empty value still fires the callback, with a zero-length array.
                  for (int i = 0; i < len; i++)
                  {
                    buffer[i] = bytes[offset + i];
                  }

                  if(OnBleDataRecevied != null)
                  { 
                    OnBleDataRecevied(buffer); // 回傳量測數據
                  } 
                }


                text += string.Format(" Value\t\t: {0:S}\n", dataUtils.UnloadColonData(bytes, ref offset, length - 3 - offset + 1, out overflow));
                break;

              case 0x0600:
                // Only the address is read; it is neither added to the text nor passed on.
                cStr = dataUtils.UnloadDeviceAddr(bytes, ref peerBDA, ref offset, false, out overflow);
                break;

              case 0x0601:
                byte numDevs = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" NumDevs\t: 0x{0:X2} ({1:D})\n", numDevs, numDevs);

                if (numDevs > 0)
                {
                  // Each listed device takes eight bytes: event type, address type and six address
                  // bytes.
                  for (l = 0; l < numDevs && !overflow; l++)
                  {
                    LinkSlave foundSlave = new LinkSlave();
                    text += string.Format(" Device #{0:D}\n", l);
                    byte devEventType = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                    byte devAddrType = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                    // The address line is formatted inside the AddrType line, so both are appended
                    // as one entry.
                    text += string.Format(" AddrType\t: 0x{0:X2} ({1})\n", devAddrType, string.Format(" Addr\t\t: {0:S}\n", dataUtils.UnloadDeviceAddr(bytes, ref peerBDA, ref offset, false, out overflow)));
                    foundSlave.slaveBDA = peerBDA;
                    foundSlave.addrBDA = "";
                    foundSlave.addrType = (GAP_AddrType)devAddrType;
                    // The address is rendered with its own offset, so the next device is read
                    // from where this one ends.
                    int addrOffset = 0;
                    // slaveBDA is the same array as peerBDA here, so this rereads its six bytes
                    // only to produce the colon text.
                    foundSlave.addrBDA = dataUtils.UnloadDeviceAddr(foundSlave.slaveBDA, ref peerBDA, ref addrOffset, false, out overflow);
                  }
                }

                // This fires when every listed device was read without overflow, and also when
                // none was listed.
                if (!overflow && OnBleScanCancelNotify != null)
                {
                  OnBleScanCancelNotify();
                }
                break;

              case 0x0605:
                // The layout after status is address type, six-byte address, 16-bit handle, then
                // interval, latency and timeout as 16-bit values, and one clock-accuracy byte.
                cByte = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;

                cStr = dataUtils.UnloadDeviceAddr(bytes, ref peerBDA, ref offset, false, out overflow);
                if (overflow)
                  break;
                text += string.Format(" DevAddr\t\t: {0:S}\n", cStr);

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnHandle\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                // The connect callback fires as soon as the handle is read with status zero, so it
                // is raised even if the timing fields after it are missing.
                if (status == 0)
                {
                  ConnectInfo connectInfo = new ConnectInfo
                  {
                    handle = cUInt16,
                    addrType = cByte,
                    bDA = cStr
                  };
                  if (OnBleConnectNotify != null)
                  {
                    OnBleConnectNotify(connectInfo);
                  }
                }

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnInterval\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnLatency\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnTimeout\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                cByte = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" ClockAccuracy\t: 0x{0:X2} ({1:D})\n", cByte, cByte);
                break;

              case 0x0606:
                // Reads the 16-bit handle and one more byte. The disconnect callback carries only
                // the handle, with an all-zero address text and address type 0.
                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnHandle\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
                if (overflow)
                  break;

                if (status == 0)
                {
                  ConnectInfo disconnectInfo = new ConnectInfo
                  {
                    handle = cUInt16,
                    bDA = "00:00:00:00:00:00",
                    addrType = 0
                  };
                  if (OnBleDisConnectNotify != null)
                  {
                    OnBleDisConnectNotify(disconnectInfo);
                  }
                }
                break;

              case 0x0607:
                // The first 16-bit field is skipped; the three after it are shown in the same
                // order as in the 0x0605 case.
                dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnInterval\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnLatency\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);

                cUInt16 = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" ConnTimeout\t: 0x{0:X4} ({1:D})\n", cUInt16, cUInt16);
                break;

              case 0x060D:
                byte eventType = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                // Only event type 0 goes on to be decoded; any other value ends the case with
                // nothing added.
                if (eventType != 0)
                  break;

                byte addrType = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" AddrType\t: 0x{0:X2} ({1:S})\n", addrType, string.Format(" Addr\t\t: {0:S}\n", dataUtils.UnloadDeviceAddr(bytes, ref peerBDA, ref offset, false, out overflow)));
                if (overflow)
                  break;

                cByte = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" Rssi\t\t: 0x{0:X2} ({1:D})\n", cByte, cByte);

                byte dataLength = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" DataLength\t: 0x{0:X2} ({1:D})\n", dataLength, dataLength);

                /* Add for DataLength*/
                if (dataLength != 0)
                {
                  string tStr = dataUtils.UnloadColonData(bytes, ref offset, dataLength, out overflow);
                  text += string.Format(" Data\t\t: {0:S}\n", tStr);
                  if (!overflow)
                  {
                    if (eventType == 0x00 || eventType == 0x04)
                    {
                      try
                      {
                        // The characters from the tenth data byte on form the name. It is reported
                        // only when it is non-empty and matches this pattern. Any exception, such
                        // as from Convert.ToInt32 or Common.Chr, is swallowed, and the device is
                        // simply not reported.
                        Regex reg = new Regex(@"^[A-Za-z0-9-\s ]+$");
                        string[] lp = tStr.Split(':');
                        // For example, DataLength 12 gives 12 hex pairs, and pairs 9 to 11 make a
                        // three-character name.
                        if (lp.Length > 9)
                        {
                          StringBuilder sb = new StringBuilder();
                          for (int i = 9; i < lp.Length; i++)
                          {
                            sb.Append(Common.Chr(Convert.ToInt32(lp[i], 16)));
                          }
                          if (reg.IsMatch(sb.ToString()))
                          {
                            LinkSlave linkSlave = new LinkSlave();
                            linkSlave.slaveBDA = peerBDA;
                            linkSlave.addrBDA = "";
                            linkSlave.bleName = sb.ToString();
                            linkSlave.addrType = (GAP_AddrType)addrType;
                            // This packet's fields are all read, so offset is reused to index the
                            // six-byte slaveBDA.
                            offset = 0;
                            linkSlave.addrBDA = dataUtils.UnloadDeviceAddr(linkSlave.slaveBDA, ref peerBDA, ref offset, false, out overflow);

                            if (null != OnAddBleDevice)
                            {
                              OnAddBleDevice(linkSlave);
                            }

                          }
                        }

                      }
                      catch
                      {
                      }
                    }
                  }
                }

                break;

              case 0x060E:
                // Reads a 16-bit field and shows nothing.
                dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                break;

              case 0x060F:
                // Skips a 16-bit field and three bytes, and shows the fifth field as MaxEncKeySiz,
                // padded to four hex digits though it is one byte. One last byte is then read.
                dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;

                dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
                if (overflow)
                  break;

                dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
                if (overflow)
                  break;

                dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
                if (overflow)
                  break;

                cByte = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;

                text += string.Format(" MaxEncKeySiz\t: 0x{0:X4} ({1:D})\n", cByte, cByte);

                dataUtils.Unload8Bits(bytes, ref offset, out cByte, ref overflow);
                break;

              case 0x067F:
                // For 0xFE81 the data length gives how many bytes to show as nvData; other opcodes
                // show only the opcode and length.
                ushort opCode = dataUtils.Unload16Bits(bytes, ref offset, out overflow, false);
                if (overflow)
                  break;
                text += string.Format(" OpCode\t\t: 0x{0:X4} ({1})\n", opCode, opCode);

                byte statusDataLength = dataUtils.Unload8Bits(bytes, ref offset, out overflow);
                if (overflow)
                  break;
                text += string.Format(" DataLength\t: 0x{0:X2} ({1:D})\n", statusDataLength, statusDataLength);

                switch (opCode)
                {
                  case 0xFE81:
                    if (statusDataLength != 0)
                    {
                      text += string.Format(" nvData\t\t: {0:S}\n", dataUtils.UnloadColonData(bytes, ref offset, statusDataLength, out overflow));
                    }
                    break;

                  default:
                    break;
                }
                break;
            }
          }
          break;
      }

      if (displayBytes)
      {
        string tmpText = string.Empty;
        // Renders the packet as spaced hex: type, event code and length. For codes 0x13 and 0xff
        // the event opcode follows, low byte then high byte. Every data byte comes after.
        tmpText = string.Format("{0:X2} {1:X2} {2:X2} ", type, cmdOpcode & 0xff, length);
        switch (cmdOpcode)
        {
          case 0x13:
          case 0xff:
            tmpText = string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2} ", type, (cmdOpcode & 0xff), length, (eventOpcode & 0xff), ((eventOpcode >> 8) & 0xff));
            break;
        }
        byte i = 5;
        foreach (byte m in bytes)
        {
          tmpText += string.Format("{0:X2} ", m);
          i++;
        }
      }
    }
  }

  /// <summary>
  /// Cuts the bytes read from the dongle into HCI event packets: 0x04, event code, parameter
  /// length L, L parameter bytes. ParseData takes every byte it reads out of the queue, so a
  /// packet that is still short waits in pending for the next EnQueueData.
  /// </summary>
  public class CommParser
  {
    private Queue<byte> rxQueue = new Queue<byte>();
    /// <summary>
    /// Bytes of the packet being assembled; this list survives between ParseData calls and is
    /// cleared only when a packet is returned.
    /// </summary>
    private List<byte> pending = new List<byte>();

    public void EnQueueData(byte[] data)
    {
      foreach (byte b in data)
      {
        rxQueue.Enqueue(b);
      }
    }

    public int GetDataSize()
    {
      return rxQueue.Count;
    }

    /// <summary>
    /// Moves bytes from the queue into pending until one packet is complete or the queue runs dry.
    /// For example 04 FF 06 1B 05 00 01 02 03 gives type 4, event code 0xFF, length 6, eventOpCode
    /// 0x051B and data 00 01 02 03. On false every output keeps its default.
    /// </summary>
    public bool ParseData(out byte type, out ushort cmdOpCode, out ushort eventOpCode, out byte length, out byte[] data)
    {
      type = 0;
      cmdOpCode = 0xffff;
      eventOpCode = 0xffff;
      length = 0;
      data = null;

      while (rxQueue.Count > 0)
      {
        byte b = rxQueue.Dequeue();
        // A byte that starts no packet is dropped.
        if (pending.Count == 0 && b != 0x04)
          continue;

        // Once a 0x04 has started a packet, every byte joins it, later 0x04 bytes included, until
        // the count reaches 3 plus the length byte; a length of 0 completes at three bytes.
        pending.Add(b);
        if (pending.Count >= 3 && pending.Count == 3 + pending[2])
          break;
      }
      // An unfinished packet reaches here only when the queue is empty, so a false return always
      // means no bytes are left to read.
      if (pending.Count < 3 || pending.Count != 3 + pending[2])
        return false;

      type = pending[0];
      cmdOpCode = pending[1];
      length = pending[2];
      int start = 3;
      // A vendor event carries its opcode, low byte first, before the data.
      if (cmdOpCode == 0xff && length >= 2)
      {
        eventOpCode = (ushort)(pending[3] | (pending[4] << 8));
        start = 5;
      }
      data = pending.GetRange(start, pending.Count - start).ToArray();
      pending.Clear();
      return true;
    }
  }

  /// <summary>
  /// Reads the fields of an event's data, little-endian unless bigEndian is set. A read past the
  /// end of data sets overflow and leaves offset where it was.
  /// </summary>
  public class DataUtils
  {
    public byte Unload8Bits(byte[] data, ref int offset, out bool overflow)
    {
      // For four data bytes, offset 3 reads data[3] and moves offset to 4; offset 4 sets overflow
      // and returns 0.
      overflow = offset + 1 > data.Length;
      if (overflow)
        return 0;
      return data[offset++];
    }

    public void Unload8Bits(byte[] data, ref int offset, out byte value, ref bool overflow)
    {
      // The incoming overflow value is ignored and replaced by this read's result.
      value = Unload8Bits(data, ref offset, out overflow);
    }

    public ushort Unload16Bits(byte[] data, ref int offset, out bool overflow, bool bigEndian)
    {
      overflow = offset + 2 > data.Length;
      if (overflow)
        return 0;
      // Little-endian bytes 34 12 give 0x1234; with bigEndian set they give 0x3412.
      ushort value = bigEndian ? (ushort)((data[offset] << 8) | data[offset + 1]) : (ushort)(data[offset] | (data[offset + 1] << 8));
      offset += 2;
      return value;
    }

    public void Unload16Bits(byte[] data, ref int offset, out ushort value, out bool overflow, bool bigEndian)
    {
      value = Unload16Bits(data, ref offset, out overflow, bigEndian);
    }

    public void AddHandle(byte[] data, ref int offset, out bool overflow, ref string text)
    {
      // On overflow nothing is added to text and offset stays where it was.
      ushort handle = Unload16Bits(data, ref offset, out overflow, false);
      if (!overflow)
        text += string.Format(" Handle\t\t: 0x{0:X4} ({1:D})\n", handle, handle);
    }

    /// <summary>
    /// Reads the connection handle and the PDU length of an ATT message; returns the PDU length.
    /// </summary>
    public byte UnloadAttMsgHeader(ref byte[] data, ref int offset, ref string text, out bool overflow)
    {
      ushort connHandle = Unload16Bits(data, ref offset, out overflow, false);
      if (overflow)
        return 0;
      text += string.Format(" ConnHandle\t: 0x{0:X4} ({1:D})\n", connHandle, connHandle);

      byte pduLength = Unload8Bits(data, ref offset, out overflow);
      if (overflow)
        return 0;
      text += string.Format(" PduLen\t\t: 0x{0:X2} ({1:D})\n", pduLength, pduLength);
      return pduLength;
    }

    /// <summary>
    /// Returns length bytes as two-digit hex joined by ':', such as "41:42".
    /// </summary>
    public string UnloadColonData(byte[] data, ref int offset, int length, out bool overflow)
    {
      // A length of 0 returns an empty string without moving offset; offset 2 with length 3 on
      // five bytes returns the last three bytes.
      overflow = length < 0 || offset + length > data.Length;
      if (overflow)
        return string.Empty;
      string text = BitConverter.ToString(data, offset, length).Replace('-', ':');
      offset += length;
      return text;
    }

    /// <summary>
    /// Copies the 6 address bytes, least significant first unless bigEndian is set, into addr
    /// and returns them most significant first, such as "FF:EE:DD:CC:BB:AA".
    /// </summary>
    public string UnloadDeviceAddr(byte[] data, ref byte[] addr, ref int offset, bool bigEndian, out bool overflow)
    {
      // addr must hold at least six bytes.
      overflow = offset + 6 > data.Length;
      if (overflow)
        return string.Empty;
      Array.Copy(data, offset, addr, 0, 6);
      offset += 6;
      // The reversal is done on a copy so addr keeps wire order for callers that store it, as
      // LinkSlave.slaveBDA does.
      byte[] shown = (byte[])addr.Clone();
      if (!bigEndian)
        Array.Reverse(shown);
      return BitConverter.ToString(shown).Replace('-', ':');
    }
  }
}
