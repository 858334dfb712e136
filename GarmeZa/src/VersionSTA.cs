/*
 * Immutable version record for one STA, filled by QuerySTAInfo_10F104: firmware version, hex
 * signature, one fixed-content character and chip code text. ToString prints version, character,
 * chip code and then signature.
 */
namespace GarmeZa
{
   public readonly struct VersionSTA
   {
      public VersionSTA(FirmwareVersion firmwareVersion, string firmwareSignature, char fixedContent, string chipCode)
      {
         FirmwareVersion = firmwareVersion;
         FirmwareSignature = firmwareSignature;
         FixedContent = fixedContent;
         ChipCode = chipCode;
      }

      public FirmwareVersion FirmwareVersion { get; }

      public string FirmwareSignature { get; }

      public char FixedContent { get; }

      public string ChipCode { get; }

      public override string ToString()
      {
         return $"{FirmwareVersion} {FixedContent} {ChipCode} {FirmwareSignature}";
      }
   }
}
