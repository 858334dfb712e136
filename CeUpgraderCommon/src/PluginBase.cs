/*
 * Defines the two plug-in roles. A channel library connects, sends and receives raw bytes. A
 * device library speaks a device protocol through the channel it holds. Both share a logger and a
 * name, and can list settings the user must supply; that list is empty unless overridden. Every
 * operation returns a Result carrying an Error and takes a cancellation token, so failures come
 * back as values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace CeUpgraderCommon
{
	/// <summary>
	/// Общая основа библиотек каналов и устройств
	/// </summary>
	public abstract class CommonBase
	{
		/// <summary>
		/// May be null: the LoggerExtensions helpers call Log through a null-conditional, so
		/// logging then does nothing.
		/// </summary>
		protected ILogger _logger;

		protected CommonBase(ILogger logger)
		{
			_logger = logger;
		}

		public abstract string Name { get; }

		/// <summary>
		/// Настройки устройства или канала, которые библиотека требует от пользователя
		/// </summary>
		public virtual IDictionary<string, object> RequiredSettings() => new Dictionary<string, object>();
	}

	public abstract class IConnectionLib : CommonBase
	{
		protected IConnectionLib(ILogger logger) : base(logger)
		{
		}

		public abstract bool IsConnected { get; }
		public abstract ConnectionLibSettings Settings { get; set; }
		public abstract Task<Result<bool, Error>> ConnectAsync(DeviceInfo deviceInfo, CancellationToken token);
		public abstract Task<Result<int, Error>> SendAsync(Memory<byte> buffer, CancellationToken token);
		public abstract Task<Result<Memory<byte>, Error>> ReceiveAsync(CancellationToken token);
		public abstract Task<Result<bool, Error>> DisconnectAsync(CancellationToken token);
	}

	public abstract class IDeviceLib : CommonBase
	{
		/// <summary>
		/// Has a setter, so the channel can be swapped after construction; the default
		/// DisconnectFromDevice goes through whatever channel is set at that time.
		/// </summary>
		public IConnectionLib Channel { get; set; }

		protected IDeviceLib(IConnectionLib channel, ILogger logger) : base(logger)
		{
			Channel = channel;
		}

		public abstract ProtocolSettings Settings { get; set; }
		/// <summary>
		/// Returns the total block count of the container.
		/// </summary>
		public abstract Result<int, Error> LoadContainer(FirmwareContainer container);
		public abstract Task<Result<bool, Error>> ConnectToDevice(DeviceInfo deviceInfo, CancellationToken token);
		public abstract Task<Result<DeviceVersion, Error>> RequestVersion(CancellationToken token);
		public abstract Task<Result<bool, Error>> RequestClear(CancellationToken token);
		public abstract Task<Result<int, Error>> RequestInit(CancellationToken token);
		public abstract Task<Result<int, Error>> RequestSendBlock(int block, CancellationToken token);
		public abstract Task<Result<IEnumerable<int>, Error>> RequestMissedBlocks(CancellationToken token);
		public abstract Task<Result<uint, Error>> RequestUploadState(CancellationToken token);
		public abstract Task<Result<bool, Error>> RequestApply(TimeSpan deferredTime, CancellationToken token);

		/// <summary>
		/// Two versions match when their dotted Id.Version.Variant.Hard strings are equal. Two
		/// nulls also match, since both sides give null; a null and a non-null never do.
		/// </summary>
		public virtual bool IsEqualVersion(DeviceVersion first, DeviceVersion second) => first?.ToString() == second?.ToString();

		/// <summary>
		/// The default only disconnects the channel and sends nothing to the device itself.
		/// </summary>
		public virtual Task<Result<bool, Error>> DisconnectFromDevice(CancellationToken token) => Channel.DisconnectAsync(token);
	}
}
