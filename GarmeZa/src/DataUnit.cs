/*
 * This is the base for message payloads. Each subclass gives a function code and a data-unit id,
 * fills itself in ParseBytes, and may override GetRequestBytes, which otherwise yields no bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeZa
{
    public abstract class DataUnit
    {
        /// <summary>
        /// 功能码
        /// </summary>
        public abstract byte AFN { get; }
        /// <summary>
        /// 数据单元
        /// </summary>
        public abstract ushort DataUnitId { get; }
        /// <summary>
        /// 是否确认接收消息
        /// </summary>
        public bool IsConfirmable { get; protected set; }
        public abstract void ParseBytes(Span<byte> buffer);
        public virtual IEnumerable<byte> GetRequestBytes()
        {
            return Enumerable.Empty<byte>();
        }
    }
}
