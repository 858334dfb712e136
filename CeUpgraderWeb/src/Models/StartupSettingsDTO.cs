using CeUpgraderCommon;
using System.ComponentModel.DataAnnotations;

namespace CeUpgraderWeb.Models
{
    /// <summary>
    /// Settings for a session, with data annotation ranges declaring the allowed bounds.
    /// </summary>
    public class StartupSettingsDTO
    {/// <summary>
    /// Имя контейнера, который содержит ресурсы
    /// </summary>
        public string ContainerName { get; set; }
        /// <summary>
        /// Имя выбранного канала
        /// </summary>
        public string ChannelSelectedName { get; set; }
        /// <summary>
        /// Режим броадкаста
        /// </summary>
        public bool BroadCastMode { get; set; }
        /// <summary>
        /// Автоматически ли стартует сессия
        /// </summary>
        public bool Autostart { get; set; }
        /// <summary>
        /// Перепрошивка на обязательной основе
        /// </summary>
        public bool ForceUpdate { get; set; }
        /// <summary>
        /// Очищение флэш памяти
        /// </summary>
        public bool ForceClear { get; set; }
        /// <summary>
        /// Уровень лога
        /// </summary>
        public LogLevel LogLevel { get; set; }
        /// <summary>
        /// Количество отправленных пакетов данных
        /// </summary>
        [Range(0, uint.MaxValue)]
        public uint BroadCastSendCount { get; set; } = 1;
        /// <summary>
        /// Тайм 
        /// </summary>
        [Range(0, uint.MaxValue)]
        public uint BroadCastTimeBetweenSendBlocks { get; set; } = 60;
        /// <summary>
        /// Процент инициализации
        /// </summary>
        [Range(0, uint.MaxValue)]
        public uint BroadCastInitPercentage { get; set; } = 25;
        /// <summary>
        /// Limited to 0..500, unlike the broadcast counts which may use the full uint range.
        /// </summary>
        [Range(0, 500)]
        public uint TimeToShare { get; set; } = 3;
        /// <summary>
        /// Defaults to 50 blocks.
        /// </summary>
        [Range(0, uint.MaxValue)]
        public uint BlocksBeforeCheck { get; set; } = 50;
        /// <summary>
        /// Уровень качества сигнала от клиента при котором к нему будет применен broadcast режим
        /// </summary>
        [Range(1, 100)]
        public uint ReceptionQualityPercentage { get; set; } = 80;
        /// <summary>
        /// Сколько кругов выполнить для перепрошивки устройства
        /// </summary>
        [Range(0, uint.MaxValue)]
        public uint RetryToUpdateDevice { get; set; } = 10;
        /// <summary>
        /// Количество устройств на сессию для разделения
        /// </summary>
        [Range(0, int.MaxValue)]
        public int SplitCount { get; set; } = 5;
        /// <summary>
        /// Время ожидания примененя прошивки
        /// </summary>
        [Range(0, int.MaxValue)]
        public int ApplyWaitTime { get; set; } = 60;
        /// <summary>
        /// Кол-во попыток разделения сессий
        /// </summary>
        [Range(0, int.MaxValue)]
        public int SplitTryCount { get; set; } = 1;
        /// <summary>
        /// Время задержки для применения прошивки
        /// </summary>
        [Range(0, 500)]
        public uint DeferredApplyTime { get; set; }
        /// <summary>
        /// Только чтение версий
        /// </summary>
        public bool AskVersionOnly { get; set; }
    }
}
