/*
 * Lists the two authentication kinds a setting can choose: High or Gmac.
 */
namespace CeUpgrSpds2
{
    public enum AuthenticationType
    {
        High,
        Gmac
    }
}
