/*
 * Adds the target module type to the shared protocol settings.
 */
using CeUpgraderCommon;
using GarmeZa.Enums;

namespace GarmeZa
{
   public class GarmeZaSettings : ProtocolSettings
   {
      public ModuleType ModuleType { get; set; }
   }
}
