/*
 * Per-session statistics computed from a stored session's device states, adding the session's Guid
 * and a stored Id to the shared counters.
 */
using System;
using CeUpgrader.Models;

namespace CeUpgrader.Statistics
{
    public class SessionStatistic : GlobalStatistic
    {
        /// <summary>
        /// Leaves every counter at zero and SessionGuid empty.
        /// </summary>
        public SessionStatistic()
        {
        }

        public SessionStatistic(SessionStoreModel session)
        {
            SessionGuid = session.Guid;
            DeviceAll = session.DeviceStates.Count;

            foreach (var deviceState in session.DeviceStates)
            {
                // Each device adds to at most one of ErrorsAll, EqualVersion or UpdatedDevicesAll.
                // For example, states Updated, DeviceError and None give 1, 1 and 0 respectively,
                // with DeviceAll 3.
                switch (deviceState.ErrorsState)
                {
                    case ErrorsStateEnum.AskVersionOnly:
                        break;
                    case ErrorsStateEnum.BadConnection:
                    case ErrorsStateEnum.DeviceError:
                    case ErrorsStateEnum.TriesLimit:
                    case ErrorsStateEnum.NotApply:
                    case ErrorsStateEnum.IncompatibleVersion:
                        ErrorsAll++;
                        break;
                    case ErrorsStateEnum.EqualVersion:
                        EqualVersion++;
                        break;
                    case ErrorsStateEnum.InProgress:
                        break;
                    case ErrorsStateEnum.None:
                        break;
                    case ErrorsStateEnum.Updated:
                        UpdatedDevicesAll++;
                        break;
                }

                // Packet counts are added for every device, whatever its state.
                PacketsSendAll += deviceState.RequestsAll;
                PacketNoAskAll += deviceState.RequestsErrors;
            }
        }

        public int Id { get; set; }

        public Guid SessionGuid { get; set; }
    }
}
