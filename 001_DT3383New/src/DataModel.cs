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
