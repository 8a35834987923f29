namespace MiveVan
{
  //
  // Event codes sent to PersonToPersonListener.onStartSessionResponse()
  //

  public enum StartSessionEvent
  {
    /// <summary>
    /// Numbering starts at 1, so a zero-initialised value matches no member.
    /// </summary>
    P2P_RINGING   = 1,
    P2P_ACCEPTED  = 2,
    P2P_REJECTED  = 3,
    P2P_BUSY      = 4,
    P2P_FAILED    = 5
  }
}
