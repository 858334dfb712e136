using System;
using System.ComponentModel.DataAnnotations;

namespace CeUpgrader.Models
{
    /// <summary>
    /// Default session settings as sent by clients; the annotated range is checked only where data
    /// annotations are validated.
    /// </summary>
    public class SessionSettingsDTO
    {
        public Guid Guid { get; set; }

        public bool ForceUpdate { get; set; }

        public bool ForceClear { get; set; }

        public bool AskVersionOnly { get; set; }

        public bool AutoStart { get; set; }
        
        public TimeSpan TimeToShare { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Default of 300 blocks.
        /// </summary>
        public uint BlocksBeforeCheck { get; set; } = 300;

        /// <summary>
        /// Процент качества канала при котором отправка памяти ему разрешена
        /// </summary>
        [Range(1, 100)]
        public uint ReceptionQualityPercentage { get; set; } = 80;
        
        /// <summary>
        /// Количество раз, которое происходит попытка обновления контроллера, в случае его неудачи
        /// </summary>
        public uint RetryToUpdateDevice { get; set; } = 10;

        /// <summary>
        /// Время ожидания перезагрузки контроллера перед проверкой корректности прошивки (после отправки apply)
        /// </summary>
        public TimeSpan ApplyWaitTime { get; set; } = TimeSpan.FromMinutes(1);
        
        /// <summary>
        /// Zero by default.
        /// </summary>
        public TimeSpan DeferredApplyTime { get; set; } = TimeSpan.Zero;
        
        /// <summary>
        /// Число контроллеров в сегменте
        /// </summary>
        public uint ThreadCount { get; set; } = 10;

 
        
        public SessionSettingsDTO()
        {
        }
    }
}
