namespace DT_3383New
{
  using System.Windows;

  /* Information for Rx */
  public class RxDataIn
  {
    /// <summary>
    /// One packet as built in Prase; cmdOpcode is the event code when type is 4. Prase never sets
    /// time.
    /// </summary>
    public string time;
    public byte type;
    public ushort cmdOpcode;
    public ushort eventOpcode;
    public byte length;
    public byte[] data;
  }

  /* One received packet as Prase hands it on */
  public class RxTxMgrData
  {
    public RxDataIn rxDataIn;
  }

  /* Address types of a Bluetooth LE device */
  public enum GAP_AddrType
  {
    Public,
    Static,
    PrivateNonResolve,
    PrivateResolve,
  }

  /// <summary>
  /// A meter found by a scan. These are properties because the scan list binds them.
  /// </summary>
  public class LinkSlave
  {
    public byte[] slaveBDA { get; set; }
    public string addrBDA { get; set; }
    public string bleName { get; set; }
    public GAP_AddrType addrType { get; set; }
  }

  /// <summary>
  /// An established or terminated link. A struct, so a window that never linked still has one.
  /// </summary>
  public struct ConnectInfo
  {
    public ushort handle;
    public byte addrType;
    public string bDA;
  }

  /// <summary>
  /// One logged reading. The table binds these properties, and export names the columns by
  /// their order.
  /// </summary>
  public class ListData
  {
    public string No { get; set; }
    public string Fun { get; set; }
    public string Data1 { get; set; }
    public string Unit1 { get; set; }
    public string Data2 { get; set; }
    public string Unit2 { get; set; }
    public string Time { get; set; }
  }

  /* Information for Tx */
  public class TxDataOut
  {
    public enum CmdType
    {
      General,
      DiscUuidOnly,
      DiscUuidAndValues,
    }

    public string time;
    public string cmdName;
    public CmdType cmdType;
    public ushort cmdOpcode;
    public byte[] data;
    public object tag;

    public TxDataOut()
    {
    }
  }
}
