/*
 * Puts a device into program mode over a byte link, runs a framed login handshake, then reads or
 * writes named parameters and polls a signal value to confirm a pairing. ConnectToDevice and
 * CheckRSSI are the entry points: each opens program mode, issues read or write frames and then
 * ends program mode. Every frame goes through SendAndReceiveRetries, which calls SendAndReceive up
 * to five times until the reply text matches a regex. SendAndReceive sets parity bits, applies a
 * 30-second limit and gathers reply fragments in one shared buffer until CheckAnswer accepts them,
 * so concurrent calls on one instance would share that buffer.
 */
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

namespace CeUpgrChannelCE901
{
    internal class ConnectToCE901
    {
		private readonly ILogger _logger;
        private readonly IConnectionLib _connection;

		private const byte SOH = 1;
		private const byte STX = 2;
		private const byte ETX = 3;

		/// <summary>
		/// Admin password sent in the P1 frame of the session handshake.
		/// </summary>
		private string PasswordAdmin { get; set; } = "777777";

		/// <summary>
		/// Limit for one SendAndReceive call, covering the send, the fixed pause and every receive
		/// fragment.
		/// </summary>
		private readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);
		private const int _rssiTryCount = 10;
		/// <summary>
		/// Attempts per frame in SendAndReceiveRetries; each attempt may run up to the 30-second
		/// limit.
		/// </summary>
		int RetryCount = 5;

		/// <summary>
		/// Replies matching this pass CheckAnswer even without framing, and it is the expected
		/// reply to the session opening.
		/// </summary>
		private Regex _regex_EMR = new Regex("/EMR|No par");
		private Regex _regex_ACK = new Regex("\x0006");
		/// <summary>
		/// Accepts a P0 frame whose bracket holds either eight arbitrary characters or six digits.
		/// </summary>
		private Regex _regex_P0 = new Regex("P0\x0002\\((.{8}|\\d{6})\\)");
		private Regex _regex_IDPAS = new Regex("IDPAS\\(\\d{9}\\)");
		/// <summary>
		/// Group 1 captures either a lone "0" or exactly three characters.
		/// </summary>
		private Regex _regex_RSSI_ = new Regex("RSSI_\\((0|.{3})\\)");

		private TimeSpan _rssiPause = TimeSpan.FromSeconds(3);
		private TimeSpan _waitToConnect = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Collects reply fragments; a reply longer than 512 bytes makes Slice throw, which
		/// SendAndReceive reports as a connection error.
		/// </summary>
		private readonly Memory<byte> _receiveBuffer = new byte[512];

		private static readonly Encoding _encoding = System.Text.Encoding.ASCII;
		private static readonly TimeSpan _waitTime = TimeSpan.FromSeconds(1);

		public ConnectToCE901(IConnectionLib connectionLib, ILogger logger)
		{
			_connection = connectionLib;

			_logger = logger;
		}


		/// <summary>
		/// Sends end_program_mode and then set_program_mode, neither waiting for a reply, then
		/// opens the session; the first failing step's error is returned.
		/// </summary>
		private async Task<Result<bool, Error>> SetProgramMode(CancellationToken token)
        {
            var resFinalizeProgModeBefore = await EndProgramMode(token);
            if (resFinalizeProgModeBefore.IsFailure)
            {
                return resFinalizeProgModeBefore.Error;
            }

            var setPM = "set_program_mode";

            byte[] command = _encoding.GetBytes(setPM);
            var res = await SendAndReceive(command, token, false);
            if (res.IsFailure)
            {
                return res.Error;
            }

            _logger.Debug(setPM);

			return await OpenIECSession(token);
		}

        private async Task<Result<bool, Error>> OpenIECSession(CancellationToken token)
        {
			_logger.Debug("/?!");
			// Session opening frame ended by CR LF; retried until the reply matches the EMR regex.
			var res = await SendAndReceiveRetries(new byte[] { 0xAF, (byte)'?', (byte)'!', 0x0D, 0x0A }, _regex_EMR, token);
			if (res.IsFailure)
			{
				return res.Error;
			}

			_logger.Debug("\\x06051");

            // ACK, option digits and CR LF; the device must answer with a P0 frame.
            var optionSelect = new byte[] { 0x06, (byte)'0', (byte)'5', (byte)'1', 0x0D, 0x0A };

            var resOption = await SendAndReceiveRetries(optionSelect, _regex_P0, token);
			if (resOption.IsFailure)
			{
				return resOption.Error;
			}

			_logger.Debug("P1\x0002(*password*)");


			// Password frame gets its BCC from GetIECBytes and must be acknowledged with ACK.
			var resPass = await SendAndReceiveRetries(GetIECBytes($"\x0001P1\x0002({PasswordAdmin})\x0003"), _regex_ACK,
				token);
			if (resPass.IsFailure)
			{
				return resPass.Error;
			}
			return true;
		}

		private async Task<Result<string, Error>> SendAndReceiveRetries(Memory<byte> command, Regex regex,
			CancellationToken token)
		{
			for (int i = 0; i < RetryCount; i++)
			{
				var result = await SendAndReceive(command, token);
				if (result.IsSuccess)
				{
					var str = _encoding.GetString(result.Value.Span);
					if (regex.IsMatch(str))
						return str;
				}
			}
			// Errors from individual attempts are dropped, so callers see only this error.
			return Error.ConnectionError("TIMEOUT");
		}

		/// <summary>
		/// If the device already reports this mac it returns true at once; otherwise it writes the
		/// mac, the password and APPLY, waits, reopens program mode and polls the signal value.
		/// </summary>
		internal async Task<Result<bool, Error>> ConnectToDevice(string mac, string blePass, CancellationToken token)
		{
			Result<bool, Error> resPM = await SetProgramMode(token);
            if (resPM.IsFailure)
            {
                return resPM.Error;
            }


			Result<bool, Error> resconnectedDev = await CheckConnectedDevice(mac, token);
			if (resconnectedDev.IsFailure)
				return resconnectedDev.Error;
			if (resconnectedDev.Value)
			{
				// Its result is ignored, so a failed exit still yields true.
				await EndProgramMode(token);
				return true;
			}

			var resultIdpas = await IECCommandWrite("IDPAS", mac, token);
			if (resultIdpas.IsFailure)
				return resultIdpas.Error;
			

			var resultConps = await IECCommandWrite("CONPS", blePass, token);
			if (resultConps.IsFailure)
				return resultConps.Error;
					

			var resultApply = await IECCommandWrite("APPLY", string.Empty, token);
			if (resultApply.IsFailure)
				return resultApply.Error;
			
			// Fixed 10-second pause that the cancellation token does not interrupt.
			await Task.Delay(_waitToConnect);


			resPM = await SetProgramMode(token);
			if (resPM.IsFailure)
			{
				return resPM.Error;
			}

			Result<bool, Error> resultCheckConnect = await CheckConnect(token);

            // Program mode is ended whatever CheckConnect returned, and this call's own result is
            // discarded.
            await EndProgramMode(token);
			return resultCheckConnect;
		}

		/// <summary>
		/// Single signal read wrapped in program mode; the read result is returned even if ending
		/// program mode fails.
		/// </summary>
		internal async Task<Result<bool, Error>> CheckRSSI(CancellationToken token)
		{
			Result<bool, Error> resultSetProgramMode = await SetProgramMode(token);
			if (resultSetProgramMode.IsFailure)
			{
				return resultSetProgramMode.Error;
			}
			var checkResult = await RSSIState(token);

            await EndProgramMode(token);
			return checkResult;
		}

		

		
        private async Task<Result<bool, Error>> RSSIState(CancellationToken token)
        {
			var result = await IECCommandRead("RSSI_", _regex_RSSI_, token);
			if (result.IsFailure)
			{
				return result.Error;
			}

			var match = _regex_RSSI_.Match(result.Value);
			// Any RSSI value other than the single digit "0" counts as a link.
			return match.Groups[1].Value != "0";
		}

		/// <summary>
		/// Example: command "APPLY" with an empty arg builds SOH W1 STX APPLY() ETX followed by the
		/// BCC byte, and success means an ACK reply.
		/// </summary>
		private async Task<Result<string, Error>> IECCommandWrite(string command, string arg, CancellationToken token)
		{
			var bytes = GetIECBytes($"{(char)SOH}W1{(char)STX}{command}({arg}){(char)ETX}");
			
			return await SendAndReceiveRetries(bytes, _regex_ACK, token);
		}

		/// <summary>
		/// Same frame shape with R1 and empty brackets; the caller's regex decides when the reply
		/// is accepted.
		/// </summary>
		private async Task<Result<string, Error>> IECCommandRead(string command, Regex regex, CancellationToken token)
		{
			var bytes = GetIECBytes($"{(char)SOH}R1{(char)STX}{command}(){(char)ETX}");

			return await SendAndReceiveRetries(bytes, regex, token);
		}

		/// <summary>
		/// Up to ten reads 3 seconds apart; no link after all of them gives a successful false, not
		/// an error.
		/// </summary>
		private async Task<Result<bool, Error>> CheckConnect(CancellationToken token)
		{
			for (int i = 0; i < _rssiTryCount; i++)
			{
				var result = await RSSIState(token);
				if (result.IsFailure)
				{
					return result.Error;
				}

				if (result.Value)
				{
					return true;
				}
				await Task.Delay(_rssiPause);
			}

			return false;
		}

		private async Task<Result<bool, Error>> EndProgramMode(CancellationToken token)
		{
			string endProgramMode = "end_program_mode";
			byte[] bytes = _encoding.GetBytes(endProgramMode);

			var res = await SendAndReceive(bytes, token, false);
			if (res.IsFailure)
			{
				return res.Error;
			}
			_logger.Debug(endProgramMode);

			return true;
		}
		
		/// <summary>
		/// Example: "IDPAS(123456789)" yields "123456789"; text before the first "(" and after the
		/// last ")" is dropped.
		/// </summary>
		private string GetInfoFromBrackets(string str)
		{
			int openIndex = str.IndexOf("(");
			int closeIndex = str.LastIndexOf(")");

			return str.Substring(openIndex + 1, closeIndex - openIndex - 1);
		}
		
		internal async Task<Result<bool, Error>> CheckConnectedDevice(string mac, CancellationToken token)
		{
			var result = await IECCommandRead("IDPAS", _regex_IDPAS, token);
			if (result.IsFailure)
			{
				return result.Error;
			}
			string macRead = GetInfoFromBrackets(result.Value);
			_logger.Debug("IDPAS: " + macRead);
			
			// Exact, case-sensitive comparison, so mac must be in the same form the device
			// returns.
			return macRead == mac;
		}

		private Memory<byte> GetIECBytes(string cmd)
		{
			// ASCII gives one byte per char, so cmd.Length bytes always hold the encoded frame.
			Span<byte> cmdBytes = stackalloc byte[cmd.Length];
			var symCount = _encoding.GetBytes(cmd, cmdBytes);

			Memory<byte> bytes = new byte[symCount + 1];//ИСС-BCC

			cmdBytes.CopyTo(bytes.Span);
			// BCC is computed over the frame only, before its own slot is filled.
			byte crc8 = IEC_CRC8(cmdBytes);
			bytes.Span[bytes.Length - 1] = crc8;

			return bytes;
		}
		/// <summary>
		/// Accepts a lone ACK, a frame with SOH or STX whose last ETX is followed by exactly one
		/// byte, or any reply matching the EMR regex.
		/// </summary>
		private bool CheckAnswer(Span<byte> msg)
		{
			if (msg.IsEmpty)
			{
				return false;
			}

			bool isSTXSOH = false;
			bool isETX = false;

			if (msg.Length == 1)
			{
				return msg[0] == 6;
			}

			int indOfLastETX = msg.LastIndexOf(ETX) + 1;

			// A reply ending in ETX is accepted only when the byte before is also ETX, taken as
			// the BCC value.
			if (indOfLastETX == msg.Length)
			{
				if (msg[indOfLastETX - 2] == ETX)
				{
					indOfLastETX--;
				}
				else
				{
					return false;
				}
			}

			for (int i = 0; i < msg.Length; i++)
			{
				if (msg[i] == STX || msg[i] == SOH)
					isSTXSOH = true;

				// True only when the last ETX sits second from the end; for example, length 10
				// with the last ETX at index 8.
				if (msg[i] == ETX && msg.Length - 1 == indOfLastETX)
					isETX = true;
			}

			bool isConnectErrorMessage = _regex_EMR.IsMatch(_encoding.GetString(msg));

			return (isSTXSOH && isETX) || isConnectErrorMessage;
		}

		/// <summary>
		/// Sets bit 7 to the XOR of the low seven bits, giving even parity: 0x41 stays 0x41, 0x43
		/// becomes 0xC3. Bit 7 is masked before counting, so applying it twice yields the same
		/// bytes.
		/// </summary>
		private static Memory<byte> ToParity7bit(Memory<byte> buffer)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				int parity = buffer.Span[i] & 0x7F;

				parity ^= parity >> 4;
				parity ^= parity >> 2;
				parity ^= parity >> 1;

				buffer.Span[i] |= (byte)((parity & 1) << 7);
			}
			return buffer;
		}

		/// <summary>
		/// Example: SOH, 0x41, ETX gives 0x41 ^ 0x03 = 0x42; the opening SOH or STX is skipped, but
		/// a later STX is XORed in.
		/// </summary>
		static byte IEC_CRC8(Span<byte> arr)//Считает контрольну сумму, начиная с байта после SOH или STX(в зависимости какой первый) до байта со значением ETX.
		{
			byte sum = 0;
			bool isStart = false;

			for (int i = 0; i < arr.Length; i++)
			{
				if (!isStart)
				{
					isStart = arr[i] == SOH || arr[i] == STX;
				}
				else
				{
					sum ^= arr[i];
				}
			}

			// Clears bit 7 so the BCC is a 7-bit value like the rest of the frame.
			sum &= 0x7f;

			return sum;
		}

		void RemoveParity(Span<byte> buff)
		{
			for (int i = 0; i < buff.Length; i++)
				buff[i] &= 0x7F;
		}

		/// <summary>
		/// Modifies the caller's buffer in place with parity; when isNeedAnswer is false it returns
		/// empty right after the send and pause.
		/// </summary>
		private async Task<Result<Memory<byte>, Error>> SendAndReceive(Memory<byte> buffer, CancellationToken token, bool isNeedAnswer = true)
		{
			try
			{
				using var cts = new CancellationTokenSource(_timeout);
				// Either the caller's token or the 30-second limit cancels the exchange.
				using var registration = token.Register(() => { cts.Cancel(); });

				var resSend = await _connection.SendAsync(ToParity7bit(buffer), cts.Token);
				if(resSend.IsFailure)
				{
					return resSend.Error;
				}
				// A 1-second pause follows every send, even when no reply is expected.
				await Task.Delay(_waitTime);

				if (!isNeedAnswer)
				{
					return Memory<byte>.Empty;
				}

				var res = await _connection.ReceiveAsync(cts.Token);
				if (res.IsFailure)
				{
					return res.Error;
				}

				var memory = res.Value;

				RemoveParity(memory.Span);

				if (CheckAnswer(memory.Span))
				{
					return memory;
				}
				else
				{
					// Fragments are appended to the shared buffer until CheckAnswer accepts the
					// joined bytes or the limit expires.
					memory.CopyTo(_receiveBuffer.Slice(0, memory.Length));
					var offset = memory.Length;
					do
					{
						cts.Token.ThrowIfCancellationRequested();

						res = await _connection.ReceiveAsync(cts.Token);
						if (res.IsFailure)
						{
							return res.Error;
						}

						var memoryNext = res.Value;
						RemoveParity(memoryNext.Span);

						memoryNext.CopyTo(_receiveBuffer.Slice(offset, memoryNext.Length));
						offset += memoryNext.Length;

						memory = _receiveBuffer.Slice(0, offset);
					} while (!CheckAnswer(memory.Span));

					// The returned slice refers to the shared buffer, so the next exchange
					// overwrites it; callers decode it to a string at once.
					return _receiveBuffer.Slice(0, offset);
				}
			}
			catch(Exception ex)
			{
				// Cancellation, timeout and buffer overflow all end up here as a connection error
				// carrying the exception message.
				return Error.ConnectionError(ex.Message);
			}
		}
	}
}
