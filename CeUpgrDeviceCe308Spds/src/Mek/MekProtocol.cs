/*
 * Exchanges request frames with a meter in the МЭК-61107 style. The read and write methods build a
 * frame as "/?" Ident "!" SOH command STX body ETX, then add a BCC from CalcBCC. SendAndReceive
 * sets even parity, sends the frame, and collects reply chunks until IsAllResive/Find_STX_ETX_BCC
 * reports a full block, an ACK, a NAK or a meter error. That check strips the reply down to its
 * payload. ConvertAnswerGrp then turns the NAME(value) text into a dictionary. Ident, Password and
 * Settings are shared by every call, and Settings must be set before the first one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using CSharpFunctionalExtensions;

using ceUpgrDeviceCe308Spds;
using ceUpgrDeviceCe308Spds.Mek;
using CeUpgraderCommon;

namespace ceUpgrDeviceCe308Spds.Mek
{
	class MekProtocol
	{
		private const byte SOH = 0x01;
		private const byte STX = 0x02;
		private const byte ETX = 0x03;
		private const byte ACK = 0x06;
		private const byte NAK = 0x15;


		private readonly IConnectionLib _connection;
		private readonly ILogger _logger;

		/// <summary>
		/// Its Timeout bounds each SendAndReceive and is also the no-progress window of the read
		/// retry loops.
		/// </summary>
		public ProtocolSettings Settings { get; set; }
		/// <summary>
		/// Placed between "/?" and "!" of every request; when empty, WriteBroadCast sends without
		/// waiting for a reply.
		/// </summary>
		public string Ident { get; set; } = "";
		/// <summary>
		/// Sent inside W1(...) in each write frame; reads do not use it.
		/// </summary>
		public string Password { get; set; } = "777777";

		public MekProtocol(IConnectionLib connection, ILogger logger)
		{
			_connection = connection;
			_logger = logger;
		}

		/// <summary>
		/// Проверка BCC контрольной скуммы устройства.
		/// </summary>
		/// <param name="array">Массив байтов для проверки.</param>
		/// <returns>Контрольная сумма по правилам МЭК-61107</returns>
		private static byte CalcBCC(byte[] array)
		{
			// Summing starts after the first SOH, and an SOH byte is never added. For "/?!" SOH
			// "R1" STX ... ETX, the BCC covers "R1" through ETX. The sum wraps in a byte and keeps
			// only its low 7 bits.
			bool isSum = false;
			byte cs = 0x00;
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == SOH)
				{
					isSum = true;
				}
				else if (isSum)
				{
					cs += array[i];
				}
			}
			return (byte)(cs & 0X7F);
		}

		/// <summary>
		/// Expects a list already trimmed to STX … ETX BCC: adds everything after the leading STX
		/// up to and including ETX, masks to 7 bits and compares with the last byte.
		/// </summary>
		private static bool CheckBCC(List<byte> frame)
		{
			byte cs = 0x00;
			for (int i = 1; i < frame.Count - 1; i++)
			{
				cs += frame[i];
			}
			cs &= 0x7F;
			return frame[frame.Count - 1] == cs;
		}

		/// <summary>
		/// Adds one case to Find_STX_ETX_BCC: a write answered by a bare ACK with no STX…ETX block
		/// counts as complete. The list may already have been trimmed by that call.
		/// </summary>
		private static RecivesResult IsAllResive(List<byte> bytes, CommandTypes cmd)
		{
			var ret = Find_STX_ETX_BCC(bytes, out var stx, out var etx);
			if (ret == RecivesResult.Waite)
			{
				if (cmd == CommandTypes.FAST_WRITE && (stx < 0 || etx < 0))
				{
					if (bytes.Contains(ACK))
						return RecivesResult.Ok;
				}
			}
			return ret;
		}

		/// <summary>
		/// Logs a message for each error outcome; Ok, Waite and ChanelError log nothing.
		/// </summary>
		protected void IntepreterResultMekExecute(RecivesResult res)
		{
			switch (res)
			{
				case RecivesResult.ConvertError:
					_logger.Error("Ошибка: неправильнай формат данных от счетчика");
					break;
				case RecivesResult.InvalidBcc:
					_logger.Error("Ошибка: ошибка передачи данных от счетчика - не соотвествует BCC");
					break;
				case RecivesResult.MeterError:
					_logger.Error("Ошибка: ошибка от счетчика");
					break;
				case RecivesResult.Nak:
					_logger.Error("Ошибка: ошибка передачи данных от счетчика - получен NAK");
					break;
				case RecivesResult.TimeOut:
					_logger.Error("Ошибка: нет ответа от устройства");
					break;
				case RecivesResult.Waite:
					break;
			}
		}

		/// <summary>
		/// Works on the caller's list in place and returns Waite until a whole block has arrived;
		/// on Ok the list holds only the data between STX and ETX.
		/// </summary>
		static RecivesResult Find_STX_ETX_BCC(List<byte> bytes, out int posSTX, out int posETX)
		{
			posSTX = bytes.IndexOf(STX);
			var posSOH = bytes.IndexOf(SOH);
			// A leading header of SOH, one byte, '1', STX (the shape of the R1/W1 header this
			// class sends) is dropped through its STX, so the next STX found belongs to the reply.
			if (posSTX > 0)
			{
				posSOH = bytes.IndexOf(SOH);
				if (posSOH >= 0 && bytes.IndexOf(0x31, posSOH) == posSOH + 2 && bytes.IndexOf(STX) == posSOH + 3)
				{
					bytes.RemoveRange(0, posSOH + 4);
					posSTX = bytes.IndexOf(STX);
				}
			}

			posETX = bytes.IndexOf(ETX);
			posSOH = bytes.IndexOf(SOH);
			// Matches SOH 'B' '0' ETX followed by its BCC: 0x42 + 0x30 + 0x03 = 0x75.
			if (posSOH >= 0 && bytes.Count >= posSOH + 5 && bytes[posSOH + 1] == 0x42 && bytes[posSOH + 2] == 0x30 && bytes[posSOH + 3] == ETX && bytes[posSOH + 4] == 0x75)
			{
				return RecivesResult.MeterError;
			}

			posETX = bytes.IndexOf(ETX);
			var posNAK = bytes.IndexOf(NAK);
			var posACK = bytes.IndexOf(ACK);
			// A NAK counts only while no ETX has been seen.
			if (posETX < 0 && posNAK >= 0)
			{
				return RecivesResult.Nak;
			}
			if (posSTX < 0 && posETX < 0 && posNAK < 0 && bytes.Count < 100)
			{
				return RecivesResult.Waite;
			}
			// Also waits for the BCC byte after ETX: with ETX at index 7, at least 9 bytes are
			// needed.
			if ((posSTX < 0 || posETX < 0 || bytes.Count < posETX + 2))
			{
				return RecivesResult.Waite;
			}
			// Drops everything before STX, so STX sits at index 0 afterwards.
			bytes.RemoveRange(0, posSTX);
			posSTX = bytes.IndexOf(STX);
			posETX = bytes.IndexOf(ETX);
			posNAK = bytes.IndexOf(NAK);
			posACK = bytes.IndexOf(ACK);
			// Cuts bytes after the BCC so CheckBCC reads the BCC as the last byte.
			if (bytes.Count > posETX + 2)
			{
				bytes.RemoveRange(posETX + 2, bytes.Count - posETX - 2);
			}
			if (!CheckBCC(bytes))
			{
				return RecivesResult.InvalidBcc;
			}
			// Removes BCC, then ETX, then STX, working from the back, so the earlier indexes stay
			// valid.
			if (bytes.Count > posETX + 1)
				bytes.RemoveAt(posETX + 1);
			else
				return RecivesResult.InvalidBcc;
			if (bytes.Count > posETX)
				bytes.RemoveAt(posETX);
			else
				return RecivesResult.InvalidBcc;
			if (bytes.Count > posSTX)
				bytes.RemoveAt(posSTX);
			else
				return RecivesResult.InvalidBcc;
			return RecivesResult.Ok;
		}

		private async System.Threading.Tasks.Task<Result<string, Error>> SendAndReceive(CommandTypes cmd, Memory<byte> buffer, System.Threading.CancellationToken token)
		{
			// <----------------------------------------------------------------------
			// Вместо множества остальных кодов реализуем универсальеную функцию
			// отправки и получение данных между счетчиком и кпо
			// при ошибках она возвращает соответ. коды ошибок
			// в остальных же случаях или передает побайтово каждый символ
			// начиная со стартового символа
			// <----------------------------------------------------------------------
			try
			{
				// The timeout covers the whole exchange, send plus every receive, and the caller's
				// token cancels it too.
				using var cts = new System.Threading.CancellationTokenSource(Settings.Timeout);
				using var registration = token.Register(() => cts.Cancel());
				// Sets the parity bit in the caller's buffer in place; frames are built as 7-bit
				// ASCII first.
				PariTyHelpers.AddParity(buffer.Span);
				var resPost = await _connection.SendAsync(buffer, cts.Token);
				if (resPost.IsFailure)
					return resPost.Error;
				// Broadcast writes wait for no reply and succeed with an empty string.
				if (cmd == CommandTypes.FAST_WRITE_BROADCAST)
					return string.Empty;

				var resultBuffer = new List<byte>();
				do
				{
					cts.Token.ThrowIfCancellationRequested();
					// Replies can come in several chunks; each is stripped of parity and appended
					// before the whole buffer is checked again.
					var res = await _connection.ReceiveAsync(cts.Token);
					if (res.IsFailure)
					{
						// A receive failure after the timeout fired is reported as Timeout; other
						// failures pass through.
						return cts.Token.IsCancellationRequested
							? Error.Timeout()
							: res.Error;
					}
					var received = res.Value;
					PariTyHelpers.RemoveParity(received.Span);
					resultBuffer.AddRange(received.ToArray());
					// IsAllResive trims resultBuffer in place, so on Ok it holds only the payload,
					// or for a write the raw bytes containing the ACK.
					var receiveState = IsAllResive(resultBuffer, cmd);
					if (receiveState != RecivesResult.Waite)
					{
						// Error results are logged and returned with the reply text: a meter error as a
						// device error, a NAK or a wrong BCC as a transmission error.
						IntepreterResultMekExecute(receiveState);
						if (receiveState != RecivesResult.Ok)
							return receiveState == RecivesResult.MeterError
								? Error.DeviceError(Encoding.ASCII.GetString(resultBuffer.ToArray()))
								: Error.ConnectionError(Encoding.ASCII.GetString(resultBuffer.ToArray()));
						break;
					}
				}
				while (!token.IsCancellationRequested);
				// Reached on Ok, or when the caller's token ends the loop.
				return Encoding.ASCII.GetString(resultBuffer.ToArray());
			}
			catch (Exception ex)
			{
				// Exceptions become a ConnectionError with their message. This includes the
				// OperationCanceledException that ThrowIfCancellationRequested raises when the
				// timeout fires.
				return Error.ConnectionError(ex.Message);
			}
		}

		public async System.Threading.Tasks.Task<Result<string, Error>> WriteBroadCast(string sendCommand, System.Threading.CancellationToken token)
		{
			// Frame: "/?" Ident "!" SOH "W1(" Password ")" STX command ETX BCC.
			var request = Encoding.ASCII.GetBytes(($"/?{Ident}!{Convert.ToChar(SOH)}W1({Password}){Convert.ToChar(STX)}{sendCommand}{Convert.ToChar(ETX)}"));
			var frame = new List<byte>();
			frame.Clear();
			frame.AddRange(request);
			frame.Add(CalcBCC(request));

			var result = await SendAndReceive(Ident.Length == 0 ? CommandTypes.FAST_WRITE_BROADCAST : CommandTypes.FAST_WRITE,
				frame.ToArray(), token);
			if (result.IsFailure)
				return result.Error;

			string answer = result.Value;
			// Any of three checks turns the answer into a DeviceError: digits after "(ERR" such as
			// "(ERR12)", the SOH B0 ETX BCC meter error text, or any "ERR" substring.
			string errorPattern = "(?<=[(]ERR)\\d+";
			if (Regex.Match(answer, errorPattern).Success)
				return Error.DeviceError(answer);
			if (answer.Contains($"{Convert.ToChar(SOH)}B0{Convert.ToChar(ETX)}\u0075", StringComparison.Ordinal))
				return Error.DeviceError(answer);
			if (answer.Contains("ERR", StringComparison.Ordinal))
				return Error.DeviceError(answer);
			return answer;
		}

		/// <summary>
		/// Parses NAME(value) text into a map from name to its values in order. For example,
		/// "ABCDE(1)(2)FGHIJ(3)" gives ABCDE → ["1","2"] and FGHIJ → ["3"], because a value with no
		/// name is added to the previous name. An empty answer yields an empty map.
		/// </summary>
		Result<Dictionary<string, string[]>, Error> ConvertAnswerGrp(string answer)
		{
			var dict = new Dictionary<string, string[]>();
			if (answer.Length == 0)
				return dict;

			// Only the text before the first control character other than CR/LF is kept, so a
			// trailing ACK and anything after it is dropped.
			var parts = answer.Split(SpringHelpers.GetSplitChars());
			if (answer.Length > 0)
				answer = parts[0];
			char[] lineBreakChars = { '\r', '\n', '\u000D', '\u000A' };
			answer = answer.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal).Replace("\u000D", "", StringComparison.Ordinal).Replace("\u000A", "", StringComparison.Ordinal);
			// Breaking after every ')' puts each value on its own line, where an empty name marks
			// a continuation.
			answer = answer.Replace(")", ")\n", StringComparison.Ordinal);
			string[] lines = answer.Split(lineBreakChars, StringSplitOptions.RemoveEmptyEntries);

			char[] delimiterChars = { '(', ')' };

			string prev = "";
			string param = "";
			var values = new List<string>();

			try
			{
				foreach (var line in lines)
				{
					var words = line.Split(delimiterChars);
					var name = words[0];
					if (words.Length >= 2)
					{
						var value = words[1];
						if (name.Length == 0 && value.Length != 0)
						{
							name = prev;
						}
						prev = name;
						// prev is already set here, so unnamed values following a skipped name are
						// skipped as well.
						if (name == "CTYPE" || name == "CNTER" || name == "CNTOK" || name.Length == 0)
						{
							continue;
						}
						// Values are flushed when the name changes. A name that appears again,
						// apart from its earlier values, makes dict.Add throw, and the catch turns
						// that into a DeviceError.
						if (param.Length != 0)
							if (param != name)
							{
								dict.Add(param, values.ToArray());
								values.Clear();
							}
						param = name;
						values.Add(value);
					}
				}
				if (param.Length != 0)
				{
					dict.Add(param, values.ToArray());
					values.Clear();
				}
				return dict;
			}
			catch (Exception ex)
			{
				return Error.DeviceError("Ошибка разбора пакета " + ex.Message, ex);
			}
		}

		async Task<Result<Dictionary<string, string[]>, Error>> ReadGroup(string sendStr, System.Threading.CancellationToken token)
		{
			// Asks for all parameters at once as GRPNM(concatenated Params) in a read frame.
			var request = Encoding.ASCII.GetBytes($"/?{Ident}!{Convert.ToChar(SOH)}R1{Convert.ToChar(STX)}GRPNM({sendStr}){Convert.ToChar(ETX)}");

			var frame = new List<byte>(request.Length + 1);
			frame.Clear();
			frame.AddRange(request);
			frame.Add(CalcBCC(request));
			var result = await SendAndReceive(CommandTypes.FAST_READ, frame.ToArray(), token);
			if (result.IsFailure)
				return result.Error;
			return ConvertAnswerGrp(result.Value);
		}

		/// <summary>
		/// Keys are the first five characters of each Param, so every Param needs at least five.
		/// Requests are repeated until every key has an accepted answer; when no key is accepted for
		/// Settings.Timeout, the call ends with a device error.
		/// </summary>
		public async Task<Result<Dictionary<string, string[]>, Error>> ReadGroupCommandArray(System.Collections.Generic.List<GroupValuesReqwest> readCommands, System.Threading.CancellationToken token)
		{
			Dictionary<string, string[]> dict = new Dictionary<string, string[]>(readCommands.Count);
			bool isNeedRead = true;
			List<string> readList = new List<string>(readCommands.Count);
			// Request body budget, e.g. Ident "12345678" gives 160 - 8 - 17 = 135 characters of
			// concatenated Params.
			int maxcnt = 160 - Ident.Length - 17;//10% чтоб на всякий случай - для "(ERR41)"
			string str = "";
			var deadline = DateTime.Now + Settings.Timeout;
			while (isNeedRead)
			{
				readList.Clear();
				str = "";
				// Adds unanswered Params in list order and stops at the first that does not fit,
				// so a later shorter Param waits for the next round. If nothing fits, str stays
				// empty and the loop ends with those keys absent.
				for (int i = 0; i < readCommands.Count; i++)
				{
					string key = readCommands[i].Param.Substring(0, 5);
					if (!dict.ContainsKey(key))
					{
						if (str.Length + readCommands[i].Param.Length > maxcnt)
							break;
						str += readCommands[i].Param;
					}
				}

				if (str.Length > 0)
				{
					var readResult = await ReadGroup(str, token);
					if (readResult.IsFailure)
						return readResult.Error;
					var res = readResult.Value;
					var accepted = dict.Count;

					for (int i = 0; i < readCommands.Count; i++)
					{
						string key = readCommands[i].Param.Substring(0, 5);
						if (!dict.ContainsKey(key))
						{
							if (res.ContainsKey(key))
							{
								string[] values = res[key];
								// Accepted when one value is expected, when more values than
								// expected came back, or when the last value is not ERR22;
								// otherwise the key is asked again next round.
								if (readCommands[i].CountValuesInResponse == 1 ||
										(values.Length > readCommands[i].CountValuesInResponse) ||
										!values[values.Length - 1].Contains("ERR22", StringComparison.Ordinal))
								{
									dict.Add(key, values);
								}
							}
						}
					}
					// Any new key restarts the Settings.Timeout window, so only rounds with no
					// progress let the deadline pass.
					if (dict.Count > accepted)
						deadline = DateTime.Now + Settings.Timeout;
					else if (DateTime.Now > deadline)
						return Error.DeviceError($"Нет ответа на {str}");
				}
				else
					isNeedRead = false;
			}
			return dict;
		}
		/// <summary>
		/// Every command is expected to answer under the first command's five-character key. Up to
		/// six Params go in each request. The list is consumed from the front, one command per
		/// value that is not ERR22, and the call loops until the list is empty; when no command is
		/// consumed for Settings.Timeout, the call ends with a device error.
		/// </summary>
		public async Task<Result<Dictionary<string, string[]>, Error>> ReadOneNamedGroupCommandArray(System.Collections.Generic.List<GroupValuesReqwest> readCommands, System.Threading.CancellationToken token)
		{
			Dictionary<string, string[]> dict = new Dictionary<string, string[]>(readCommands.Count);
			List<string> readList = new List<string>(readCommands.Count);
			readList.Clear();
			int maxcnt = 160 - Ident.Length - 17;//10% чтоб на всякий случай - для "(ERR41)"
			string str = "";
			// readCommands must hold at least one item; this method removes items from the
			// caller's list, leaving it empty on success.
			string param = readCommands[0].Param.Substring(0, 5);
			var deadline = DateTime.Now + Settings.Timeout;
			while (readCommands.Count > 0)
			{
				str = "";
				// Takes Params from the front while they fit in maxcnt, at most six, since the
				// loop breaks after index 5.
				for (int i = 0; i < readCommands.Count; i++)
				{
					if (str.Length + readCommands[i].Param.Length > maxcnt)
						break;
					str += readCommands[i].Param;
					if (i > 4)
						break;

				}
				// Happens when the first Param alone exceeds maxcnt; the returned map is then
				// empty.
				if (str.Length == 0)
					return dict;
				var readResult = await ReadGroup(str, token);
				if (readResult.IsFailure)
					return readResult.Error;

				var res = readResult.Value;
				var left = readCommands.Count;
				string[] values;
				// Each value under the first key that is not ERR22 is kept and removes one command
				// from the front, so ERR22 values leave their commands to be asked again.
				if (res.TryGetValue(param, out values))
				{
					for (int j = 0; j < values.Length; j++)
					{
						if (!values[j].Contains("ERR22", StringComparison.Ordinal))
						{
							readList.Add(values[j]);
							if (readCommands.Count > 0)
								readCommands.RemoveAt(0);
						}
					}
				}
				if (readCommands.Count < left)
					deadline = DateTime.Now + Settings.Timeout;
				else if (DateTime.Now > deadline)
					return Error.DeviceError($"Нет ответа на {str}");
			}
			// All kept values, in the order received, go under that single key.
			dict.Add(param, readList.ToArray());
			return dict;
		}

		/// <summary>
		/// Sends one request per command. When the reply lacks the command's key, i-- sends the
		/// same command again until Settings.Timeout passes with no key found, then the call ends
		/// with a device error.
		/// </summary>
		public async Task<Result<Dictionary<string, string[]>, Error>> ReadCommandArray(List<GroupValuesReqwest> readCommands, System.Threading.CancellationToken token)
		{
			var dict = new Dictionary<string, string[]>(readCommands.Count);
			var deadline = DateTime.Now + Settings.Timeout;

			for (int i = 0; i < readCommands.Count; i++)
			{
				// Each command is sent alone as the R1 body, without GRPNM, and its reply is
				// parsed by ConvertAnswerGrp.
				var sendStr = $"/?{Ident}!{Convert.ToChar(SOH)}R1{Convert.ToChar(STX)}{readCommands[i].Param}{Convert.ToChar(ETX)}";
				var request = Encoding.ASCII.GetBytes(sendStr);
				var frame = new List<byte>();
				frame.Clear();
				frame.AddRange(request);
				frame.Add(CalcBCC(request));

				var sendResult = await SendAndReceive(CommandTypes.FAST_READ, frame.ToArray(), token);
				if (sendResult.IsFailure)
					return sendResult.Error;

				var parseResult = ConvertAnswerGrp(sendResult.Value);
				if (parseResult.IsFailure)
					return parseResult.Error;
				var res = parseResult.Value;
				var key = readCommands[i].Param.Substring(0, 5);
				if (res.ContainsKey(key))
				{
					deadline = DateTime.Now + Settings.Timeout;
					var values = res[key];
					// When the key is present but CountValuesInResponse is above 1 and not
					// exceeded, the command is left out of the result and not asked again.
					if (readCommands[i].CountValuesInResponse == 1 ||
						(values.Length > readCommands[i].CountValuesInResponse))
					{
						dict.Add(key, values);
					}
				}
				else if (DateTime.Now < deadline)
				{
					i--;
				}
				else
					return Error.DeviceError($"Нет ответа на {readCommands[i].Param}");
			}
			return dict;
		}
	}

	class PariTyHelpers
	{
		/// <summary>
		/// Counts all eight bits and sets bit 7 when the count is odd, giving even parity: 0x31 has
		/// three ones and becomes 0xB1.
		/// </summary>
		public static byte AddParityToByte(byte val)
		{
			int sum = 0;
			byte buff = val;
			for (int i = 0; i < 8; i++)
			{
				sum += buff & 0x01;
				buff >>= 1;
			}
			if (sum % 2 <= 0)
				return val;
			return (byte)(val | 0x80);
		}

		public static byte[] AddParity(byte[] buff)
		{
			byte[] withParity = new byte[buff.Length];
			for (int i = 0; i < buff.Length; i++)
			{
				withParity[i] = AddParityToByte(buff[i]);
			}
			return withParity;
		}
		/// <summary>
		/// Добавляет бит чётности в старший бит каждого байта.
		/// </summary>
		/// <param name="array">Массив байтов для добавлениия Parity.</param>
		/// <returns>Тот же массив с установленными битами чётности</returns>
		public static Span<byte> AddParity(Span<byte> array)
		{
			for (int i = 0; i < array.Length; i++)
			{
				// XOR folding of the low 7 bits leaves their parity in bit 0. For 'W' (0x57) the
				// steps give 0x52, 0x46, then 0x65, so bit 0 is 1 and the byte becomes 0xD7. Bit 7
				// is ORed, so a bit already set stays set.
				int sum = array[i] & 0x7f;
				sum = sum ^ sum >> 4;
				sum = sum ^ sum >> 2;
				sum = sum ^ sum >> 1;
				unchecked
				{
					array[i] = (byte)(array[i] | ((sum & 0x01) << 7));
				}

			}
			return array;
		}
		public static List<byte> RemoveParity(List<byte> buff)
		{
			for (int i = 0; i < buff.Count; i++)
			{
				// Clears bit 7 of each byte in place and returns the same list.
				buff[i] = (byte)(buff[i] & 0x7f);
			}
			return buff;
		}
		public static Span<byte> RemoveParity(Span<byte> buff)
		{
			for (int i = 0; i < buff.Length; i++)
			{
				// SendAndReceive uses this form on each received chunk, changing it in place.
				buff[i] = (byte)(buff[i] & 0x7f);
			}
			return buff;
		}
	}

	/// <summary>
	/// Pairs a value with a RecivesResult; the value constructor marks Ok, the other leaves Value
	/// at its default.
	/// </summary>
	public class ResultMekExecute<T>
	{

		private ResultMekExecute(T value)
		{
			Mek = RecivesResult.Ok;
			Value = value;
		}

		private ResultMekExecute(RecivesResult result)
		{
			Mek = result;
		}

		public T Value { get; }

		public static ResultMekExecute<T> CreateSuccess(T value = default(T)) => new ResultMekExecute<T>(value)
		{
			Mek = RecivesResult.Ok
		};
		public RecivesResult Mek { get; set; }
		public static ResultMekExecute<T> Error(RecivesResult result) => new ResultMekExecute<T>(result);

		public bool IsError() => Mek != RecivesResult.Ok;
	}

	/// <summary>
	/// Lazily builds and caches the control characters 0x00–0x1F except CR and LF, 30 in all, which
	/// ConvertAnswerGrp splits on.
	/// </summary>
	class SpringHelpers
	{
		private static char[] _splitChars = null;
		public static char[] GetSplitChars()
		{
			if (_splitChars == null)
			{
				_splitChars = CreateSplitCharArray().ToArray();
			}

			return _splitChars;
		}
		private static List<char> CreateSplitCharArray()
		{
			List<char> chars = new List<char>();
			for (int x = 0; x < 0x20; x++)
			{
				if (x != 0x0D && x != 0x0A)
				{
					chars.Add((char)x);
				}
			}
			return chars;
		}
	}

	public static class Extensions
	{
		/// <summary>
		/// Cuts the string into consecutive pieces of chunkSize and drops a shorter tail: "abcdefg"
		/// with 3 gives "abc" and "def". Null gives an empty sequence.
		/// </summary>
		public static IEnumerable<string> Split(this string str, int chunkSize)
		{
			if (str == null) {
				return new List<string>();
			}
		    return Enumerable.Range(0, str.Length / chunkSize)
		        .Select(i => str.Substring(i * chunkSize, chunkSize));
		}
	}

	/// <summary>
	/// Param's first five characters are its key in results; CountValuesInResponse is the expected
	/// value count, 1 by default.
	/// </summary>
	class GroupValuesReqwest
	{
		public GroupValuesReqwest(string param, int maxCount)
		{
			Param = param;
			CountValuesInResponse = maxCount;
		}
		public GroupValuesReqwest(string param)
		{
			Param = param;
			CountValuesInResponse = 1;
		}

		public string Param { get; set; }
		public int CountValuesInResponse { get; set; }
	}

	public enum RecivesResult
	{
		Ok,
		Nak,
		InvalidBcc,
		TimeOut,
		MeterError,
		Waite,
		ConvertError,
		ChanelError
	}

	/// <summary>
	/// FAST_WRITE accepts a bare ACK as a reply, and FAST_WRITE_BROADCAST waits for none.
	/// </summary>
	internal enum CommandTypes
	{
		FAST_READ,
		FAST_WRITE,
		FAST_WRITE_BROADCAST,
	};
}
