using System;

namespace CeUpgrader.Statistics
{
    /// <summary>
    /// Cumulative counters plus per-day differences; the ByDay values are filled in only when a
    /// previous snapshot is compared.
    /// </summary>
    public class GlobalStatistic
    {
        /// <summary>
        ///     Количество устройств
        /// </summary>
        public int DeviceAll { get; set; }

        /// <summary>
        ///     Количество обновленных
        /// </summary>
        public int UpdatedDevicesAll { get; set; }

        /// <summary>
        ///     Дата сбора статистики за день
        /// </summary>
        public DateTime Date { get; set; } = DateTime.UtcNow;

        /// <summary>
        ///     Количество посланных пакетов
        /// </summary>
        public int PacketsSendAll { get; set; }

        /// <summary>
        ///     Отправлено без ответа
        /// </summary>
        public int PacketNoAskAll { get; set; }

        /// <summary>
        ///     Ошибок в целом
        /// </summary>
        public int ErrorsAll { get; set; }

        /// <summary>
        /// Количество уже цельных устройств
        /// </summary>
        public int EqualVersion { get; set; }

        /// <summary>
        ///     Обновлено за текущий день
        /// </summary>
        public int UpdatedDevicesByDay { get; set; }

        /// <summary>
        ///     Посылок за день
        /// </summary>
        public int PacketsSendByDay { get; set; }

        /// <summary>
        ///     Отправлено без ответа за день
        /// </summary>
        public int PacketsNoAckByDay { get; set; }
    }
}
