/*
 * Immutable version record for the CCO, filled by QuerySTAInfo_10F104: manufacturer code, chip
 * code, release date and firmware version. ToString prints them separated by spaces, with the date
 * in short form.
 */
using System;

namespace GarmeZa
{
   public readonly struct VersionCCO
   {
      public VersionCCO(string manufactureCode, string chipCode, DateTime versionDate, FirmwareVersion firmwareVersion)
      {
         ManufactureCode = manufactureCode;
         ChipCode = chipCode;
         VersionDate = versionDate;
         FirmwareVersion = firmwareVersion;
      }

      public string ManufactureCode { get; }

      public string ChipCode { get; }

      public DateTime VersionDate { get; }

      public FirmwareVersion FirmwareVersion { get; }

      public override string ToString()
      {
         return $"{ManufactureCode} {ChipCode} {VersionDate:d} {FirmwareVersion}";
      }
   }
}
