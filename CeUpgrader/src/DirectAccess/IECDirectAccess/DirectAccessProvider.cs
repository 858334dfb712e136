/*
 * Drives the text handshake that puts the device into direct-access mode over an IConnectionLib.
 * OpenDirectChannel first sends the break sequence to end any earlier mode. It then opens a
 * session (identification request, option select, password), sends CMDDI with the interface number
 * and timeout, ends the session and waits WritePause. Session frames pass through ToParity7bit and
 * framed commands carry a checksum from GetIECBytes, while the break sequence goes out as is.
 * SendAndReceive strips bit 7 from replies and gathers text until the expected pattern matches.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgrader.DirectAccess.IECDirectAccess
{
	public class DirectAccessProvider
	{
		public TimeSpan WritePause => TimeSpan.FromSeconds(2);
		public IConnectionLib _channel;
		private readonly ILogger _logger;
		/// <summary>
		/// Кодировка для щнакового потока
		/// </summary>
		private readonly Encoding _encoding = Encoding.ASCII;
		private readonly Regex _ackRegex = new Regex("\u0006");
		/// <summary>
		/// The constructor replaces this value; it bounds each SendAndReceive call, covering the
		/// send and all receives.
		/// </summary>
		private readonly TimeSpan _channelTimeout = TimeSpan.FromSeconds(10);
		public static byte[] BreakSequence { get; } = new byte[] { 0x21, 0x21, 0x21, 0x21 };

		public DirectAccessProvider(IConnectionLib connection, TimeSpan timeout, ILogger logger)
		{
			_channelTimeout = timeout;
			_channel = connection;
			_logger = logger;
		}

		public async Task<Result<bool, Error>> OpenDirectChannel(DirectAccessOptions options, CancellationToken token)
		{
			//перед началом закроем DA
			var closeRes = await CloseDirectAccess(token);
			if (closeRes.IsFailure)
			{
				return closeRes.Error;
			}
			// Clamped to one byte for CMDDI: 30 s gives 30 and 300 s gives 255, with fractions
			// truncated.
			var timeout = (options.DATimeout.TotalSeconds < 255)
				? (byte)options.DATimeout.TotalSeconds : (byte)255;
			var interfaceNum = options.InterfaceNumber;
			var sessionRes = await OpenIECSession(options, token);
			if (sessionRes.IsFailure)
			{
				return sessionRes.Error;
			}
			var result = await CMDDI(timeout, interfaceNum, token);
			if (result.IsFailure)
			{
				return result.Error;
			}
			_logger?.Debug("Прямой доступ открыт");
			// The close result is not checked; the CMDDI result is what gets returned.
			await CloseIECSession(token);

			await Task.Delay(WritePause);
			return result;
		}

		private async Task<Result<bool, Error>> OpenIECSession(DirectAccessOptions options, CancellationToken token)
		{
			var systemIDRegex = new Regex("^\\/EMR\\d.*\\r\\n$");
			var systemMsg = await SendAndReceive(_encoding.GetBytes("/?!\r\n"), systemIDRegex, token);
			if (systemMsg.IsFailure)
			{
				return systemMsg.Error;
			}
			var msg = systemMsg.Value;
			// The reply matched systemIDRegex, so the first 'R' is at index 3. The character after
			// it is the digit that pattern requires, and it is echoed back in the option-select
			// message.
			var i = msg.IndexOf('R');
			var baudRateChar = msg[i + 1];

			var baudRateRegex = new Regex("^\u0001P0\u0002(.*)\u0003.");
			var optionSelectRes = await SendAndReceive(_encoding.GetBytes($"\u00060{baudRateChar}1\r\n"), baudRateRegex, token);
			if (optionSelectRes.IsFailure)
			{
				return optionSelectRes.Error;
			}
			var authResult = await SendAndReceive(GetIECBytes("\u0001P1\u0002(" + options.IECPassword + ")\u0003"), _ackRegex, token);
			if (authResult.IsFailure)
			{
				return authResult.Error;
			}
			return true;

		}

		private async Task<Result<string, Error>> SendAndReceive(Memory<byte> msg, Regex validateAnswer, CancellationToken token)
		{
			_logger.Debug(_encoding.GetString(msg.Span));

			// A single timeout covers the whole exchange. The caller's token is linked in by
			// cancelling this source, so either one stops the channel calls, and a failure seen
			// while it is cancelled is reported as a timeout.
			using var cancelTimeout = new CancellationTokenSource(_channelTimeout);
			using var registration = token.Register(() => cancelTimeout.Cancel());
			var msgWithParity = ToParity7bit(msg.Span);
			var sendRes = await _channel.SendAsync(msgWithParity, cancelTimeout.Token);
			if (sendRes.IsFailure)
			{
				if (cancelTimeout.IsCancellationRequested)
				{
					return Error.Timeout();
				}
				return sendRes.Error;
			}

			StringBuilder sb = new StringBuilder();
			do
			{
				var receiveBytes = await _channel.ReceiveAsync(cancelTimeout.Token);
				if (receiveBytes.IsFailure)
				{
					if (cancelTimeout.IsCancellationRequested)
					{
						return Error.Timeout();
					}
					return receiveBytes.Error;
				}
				var receiveData = receiveBytes.Value;
				for (var i = 0; i < receiveData.Length; i++)
				{
					// Clears bit 7 in place so the parity bit does not corrupt ASCII decoding.
					receiveData.Span[i] = (byte)(receiveData.Span[i] & 0x7F);
				}
				sb.Append(_encoding.GetString(receiveData.Span));
				string reply = sb.ToString();
				if (reply.Contains("ERR"))//если получили строку ERR, значит мы ошибочно открыли DA
				{
					return Error.DeviceError(reply);
				}
			} while (!validateAnswer.IsMatch(sb.ToString()));

			_logger.Debug(sb.ToString());
			return sb.ToString();
		}



		private async Task<Result<bool, Error>> CMDDI(byte timeout, byte interfaceNum, CancellationToken token)
		{
			// Two uppercase hex digits: 30 becomes "1E" and 5 becomes "05".
			var timeoutHex = timeout.ToString("X").PadLeft(2, '0');

			var cmdRes = await SendAndReceive(GetIECBytes($"\u0001W1\u0002CMDDI({interfaceNum}{timeoutHex})\u0003"), _ackRegex, token);
			if (cmdRes.IsFailure)
			{
				return cmdRes.Error;
			}
			return true;
		}

		private async Task<Result<bool, Error>> CloseIECSession(CancellationToken token)
		{
			var cmdRes = await _channel.SendAsync(ToParity7bit(_encoding.GetBytes("\u0001B0\u0003u")), token);
			if (cmdRes.IsFailure)
			{
				return cmdRes.Error;
			}
			return true;
		}

		public async Task<Result<int, Error>> CloseDirectAccess(CancellationToken token)
		{
			// On success this waits WritePause before returning; a failed write returns at once.
			var closeResult= await _channel.SendAsync(BreakSequence, token);
			if (closeResult.IsSuccess)
			{
				await Task.Delay(WritePause);
			}
			return closeResult;
		}


		/// <summary>
		/// Переводе массив в четный паритет
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		private static byte[] ToParity7bit(Span<byte> bytes)
		{
			byte[] result = new byte[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
			{
				// XOR folds the low seven bits into bit 0, which is 1 when the count of set bits
				// is odd. That bit goes into bit 7, giving each byte an even number of ones: 0x43
				// has three ones and becomes 0xC3, while 0x41 has two and stays.
				int parity = bytes[i] & 0x7F;
				parity = parity ^ (parity >> 4);
				parity = parity ^ (parity >> 2);
				parity = parity ^ (parity >> 1);

				result[i] = (byte)(bytes[i] | ((parity & 0x1) << 7));
			}

			return result;
		}

		/// <summary>
		/// Контроллер контрольной суммы для протокола IEC (по ГОСТ Р МЭК 61107-2001)
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		private static byte CRC8(Span<byte> bytes)
		{
			byte crc = 0;
			bool startCRC = false;

			for (int i = 0; i < bytes.Length; i++)
			{
				// Bytes up to and including the first 0x01 or 0x02 are skipped, each later byte is
				// XORed in, and the result is cut to seven bits; for 01 50 31 that gives 0x50^0x31
				// = 0x61.
				if (startCRC == false)
				{
					if (bytes[i] == 0x01 || bytes[i] == 0x02)
					{
						startCRC = true;
					}
				}
				else
				{
					crc ^= bytes[i];
				}
			}
			crc &= 0x7F;
			return crc;
		}

		private Memory<byte> GetIECBytes(string cmd)
		{
			// ASCII yields one byte per character, so cmd.Length is enough. The checksum is
			// computed on the plain bytes and appended as the last byte; parity is added later in
			// SendAndReceive.
			Span<byte> cmdBytes = stackalloc byte[cmd.Length];
			Memory<byte> message = new Memory<byte>();
			var byteLength = _encoding.GetBytes(cmd, cmdBytes);
			message = new byte[byteLength + 1];
			cmdBytes.CopyTo(message.Span);
			var crc = CRC8(cmdBytes);
			message.Span[^1] = crc;
			return message;
		}
	}
}
