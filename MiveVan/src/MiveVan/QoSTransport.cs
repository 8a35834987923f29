namespace MiveVan
{
  /// <summary>
  /// No explicit values, so UDP is 0 and TCP is 1. Reordering changes both.
  /// </summary>
  public enum QoSTransport {
    // <summary>
    // With the UDP protocol, VoIP packets are sent
    // over an IP network using UDP.
    // </summary>
    UDP,
    // <summary>
    // With the TCP protocol, VoIP packets are sent
    // over an IP network using TCP.
    // </summary>
    TCP
  };
}
