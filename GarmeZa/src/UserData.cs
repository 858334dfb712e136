/*
 * Wraps a data unit in the module's request frame and interprets the reply. GetRequestBytes
 * assembles the control byte, 6-byte info field, empty address, AFN, encoded unit id, payload and
 * checksum. It then prefixes a length and brackets everything with head and tail. ParseUserData
 * checks the reply in a fixed order: deny first, then confirm, then the AFN and unit-id match.
 * Only then does it let the unit parse its own bytes.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using GarmeZa.CCO;
using GarmeZa.Enums;
using System;
using System.Collections.Generic;

namespace GarmeZa
{
   public class UserData<T> where T : DataUnit
   {
      private const int _infoFieldLength = 6;

      private readonly ILogger logger;

      public CommunicationModuleIdentification ModuleIdentification { get; set; }

      public byte MessageSequenceNumber { get; set; }

      public T Unit { get; }

      public UserData(T unit, byte msgSeqNum, ILogger logger)
      {
         MessageSequenceNumber = msgSeqNum;
         this.logger = logger;
         Unit = unit;
      }

      public IEnumerable<byte> GetRequestBytes()
      {
         var bytes = new List<byte> { CmdUtils.CONTROL_FIELD_SEND };
         bytes.AddRange(GetInfoField());
         bytes.AddRange(GetAddress());
         bytes.Add(Unit.AFN);
         bytes.AddRange(BitConverter.GetBytes(CmdUtils.GetDataUnitId(Unit.DataUnitId)));
         bytes.AddRange(Unit.GetRequestBytes());
         // The checksum is taken before the length is inserted. It covers the control byte through
         // the payload, but not the head or the length bytes.
         bytes.Add(CmdUtils.CheckSum(bytes));

         // The length counts the whole frame: head, the two length bytes, the body ending in the
         // checksum, and the tail. That is the body count plus 4.
         var length = (ushort)(3 + bytes.Count + 1);
         bytes.InsertRange(0, BitConverter.GetBytes(length));

         var data = new List<byte> { CmdUtils.HEAD };
         data.AddRange(bytes);
         data.Add(CmdUtils.TAIL);

         return data;
      }

      private IEnumerable<byte> GetInfoField()
      {
         //ModuleIdentification, Reserved, reserved, reserved, reserved, MessageSequenceNumber
         return new Byte[_infoFieldLength] { (byte)ModuleIdentification, 0, 0, 0, 0, MessageSequenceNumber };
      }

      private IEnumerable<byte> GetAddress()
      {
         return Array.Empty<byte>();
      }

      public Result<DataUnit> ParseUserData(Span<byte> buffer)
      {
         var userDataBytes = CmdUtils.GetUserDataBytes(buffer);
         // Drops the 6-byte info field. The next 3 bytes are the AFN and the 2-byte unit id, and
         // the rest is the unit's payload.
         userDataBytes = userDataBytes.Slice(_infoFieldLength, userDataBytes.Length - _infoFieldLength);

         var data = userDataBytes.Slice(0, 3);
         userDataBytes = userDataBytes.Slice(3, userDataBytes.Length - 3);

         byte afn = data[0];
         var dataUnitIdMsg = BitConverter.ToUInt16(data.Slice(1, data.Length - 1));

         // wrong message
         if (data[0] == 0x0 && data[1] == 0x2)
         {
            // A deny is matched on raw bytes, AFN 0 with first id byte 2. It is returned as a
            // successful Result holding Deny_00F2, so callers must check the type.
            var deny = new Deny_00F2();
            deny.ParseBytes(userDataBytes);
            logger.Error($"MODULE ERROR: {deny.Error}");
            return deny;
         }

         // confirm
         if (Unit.IsConfirmable && afn == 0x0 && dataUnitIdMsg == CmdUtils.GetDataUnitId(1))
         {
            // Confirms are accepted only when the unit is confirmable. They are checked before the
            // mismatch test, which would otherwise reject them.
            var confirm = new Confirm_00F01();
            confirm.ParseBytes(userDataBytes);

            return confirm;
         }

         // message mismatch
         if (afn != Unit.AFN || dataUnitIdMsg != CmdUtils.GetDataUnitId(Unit.DataUnitId))
         {
            // The failure message shows the AFN in hex and the unit id decoded back from the
            // reply.
            var errMsg = $"WRONG MSG: {afn:X}F{CmdUtils.GetDataUnitIdFromMsg(dataUnitIdMsg)}";
            logger.Error(errMsg);
            return Result.Failure<DataUnit>(errMsg);
         }

         // Unit is parsed in place and returned, so each call updates the same instance.
         Unit.ParseBytes(userDataBytes);
         return Unit;
      }
   }
}
