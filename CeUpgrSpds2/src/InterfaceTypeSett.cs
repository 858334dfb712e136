/*
 * Lists the two interface kinds a setting can choose: Hdlc or Wrapped.
 */
namespace CeUpgrSpds2
{
    public enum InterfaceTypeSett
    {
        Hdlc,
        Wrapped
    }
}
