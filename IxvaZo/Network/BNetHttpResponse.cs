/*
 * Parses an HTTP/1.1 response read from a connection's socket stream and writes the body into a
 * caller-given stream or a new MemoryStream. Read runs a loop: ReadFromStream refills the
 * connection buffer, HandleHeaders parses the status line and headers once, and HandleBody takes
 * the body bytes, either by Content-Length or chunk by chunk. The fields m_BufferPosition and
 * m_BufferLastRead mark the unconsumed bytes between these steps. A parse failure goes through
 * HandleError, which records a -1 status and stops the loop.
 */
using System;
using System.Net.Http;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Net;

namespace IxvaZo.Network
{
	public class BNetHttpResponse
	{
		/// <summary>
		/// Byte pattern that ends the header block; where it is found decides where the body
		/// begins.
		/// </summary>
		static byte[] s_HeaderEnding = new byte[] { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
		static byte[] s_LineEnding = new byte[] { (byte)'\r', (byte)'\n' };

		private BNetHttpRequest m_Request;
		private BNetHttpClient.Connection m_Connection;
		private ProgressDelegate m_ProgressDelegate;
		private Stream m_OutputStream;
		private bool m_Continue;

		/// <summary>
		/// m_BufferLastRead is the count of valid bytes in the connection buffer, and
		/// m_BufferPosition is the first byte not yet consumed. Bytes between them are carried over
		/// to the next read.
		/// </summary>
		private int m_BufferLastRead;
		private int m_BufferPosition;
		private ulong m_ReceivedDataLength;

		/// <summary>
		/// Chunked state: whether a chunk body is being read, its declared size, how many of its
		/// bytes were taken, and whether the zero-size last chunk was seen.
		/// </summary>
		private bool m_IsInChunkedSection;
		private bool m_ChunkedLastReceived;
		private bool m_ChunkedEncoding;
		private ulong m_CurrentChunkSize;
		private ulong m_CurrentChunkReceived;

		private bool m_HeadersParsed;
		/// <summary>
		/// Stays null when the response has no Content-Length, as with chunked encoding.
		/// </summary>
		private ulong? m_ContentLength;
		
		private Dictionary<string, string> m_HeadersStore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public delegate void ProgressDelegate(ulong p_Downloaded, ulong? p_Size);
		
		public Version ProtocolVersion { get; private set; } = HttpVersion.Unknown;
		public HttpStatusCode StatusCode { get; private set; }
		public bool HasBody { get; private set; }
		public bool FullyParsed { get; private set; }
		public Exception LastException { get; private set; }
		public string ReasonPhrase { get; private set; } = string.Empty;

		public BNetHttpRequest Request { get { return m_Request; } }

		public MemoryStream OutputMemoryStream { get { return m_OutputStream as MemoryStream; } }

		public bool IsSuccessStatusCode
		{
			get
			{
				return (int)StatusCode >= 200 && (int)StatusCode <= 299;
			}
		}

		/// <summary>
		/// True for 1xx, 3xx and 5xx codes, and for the -1 code set by HandleError, but false for
		/// 2xx and 4xx. Example: 503 gives true and 404 gives false.
		/// </summary>
		public bool ShouldRetry
		{
			get
			{
				return (IsSuccessStatusCode == false && ((int)StatusCode < 400 || (int)StatusCode >= 500));
			}
		}

		/// <summary>
		/// A null output stream is replaced by an empty MemoryStream, so OutputMemoryStream is then
		/// non-null and the body is kept in memory.
		/// </summary>
		public BNetHttpResponse(BNetHttpRequest p_Request, Stream p_OutputStream)
		{
			m_Request = p_Request;
			m_OutputStream = p_OutputStream;

			if (m_OutputStream == null)
				m_OutputStream = new MemoryStream(0);
		}

		internal void Read(BNetHttpClient.Connection p_Connection, ProgressDelegate p_ProgressDelegate)
		{
			m_Connection = p_Connection;
			m_ProgressDelegate = p_ProgressDelegate;
			m_Continue = true;
			FullyParsed = false;

			try
			{
				// While the loop is not stopped, it runs HandleBody again without reading when
				// HandleBody reported leftover bytes, and otherwise reads more. It ends when a
				// read yields nothing. Headers are parsed on the first pass only.
				for (bool lastCycled = false; m_Continue == true && (lastCycled == true || ReadFromStream()); lastCycled = HandleBody())
				{
					if (!m_HeadersParsed)
					{
						HandleHeaders();
						m_HeadersParsed = true;
					}
				}

				// The response counts as complete when the received count equals Content-Length,
				// when the last chunk arrived, or, for a bodiless response, when no extra bytes
				// wait on the socket.
				if (HasBody == true && m_ContentLength.HasValue && m_ContentLength == m_ReceivedDataLength)
					FullyParsed = true;
				else if (HasBody == true && m_ChunkedEncoding == true && m_ChunkedLastReceived == true)
					FullyParsed = true;
				else if (HasBody == false && m_HeadersParsed)
					FullyParsed = p_Connection.Socket.Available == 0;
				else
					FullyParsed = false;

			}
			catch (Exception e)
			{
				// Exceptions become a -1 status, with the exception kept in LastException, so the
				// caller checks StatusCode instead of catching.
				HandleError(((HttpStatusCode)(-1)), $"Error while processing the reponse: {e}", p_LastException: e);
			}

			// The connection and progress callback are released so the response holds neither
			// after Read returns.
			m_ProgressDelegate = null;
			m_Connection = null;
		}

		void HandleHeaders()
		{
			// Looks for CRLFCRLF only between the current position and the last read byte, and
			// returns the index of its first byte.
			int headersFinishPos = Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_HeaderEnding);

			// Headers that arrive over several reads are read on until their ending is in the buffer.
			while (headersFinishPos == -1 && ReadFromStream())
				headersFinishPos = Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_HeaderEnding);

			if (headersFinishPos == -1)
			{
				HandleError((HttpStatusCode)(-1), "Invalid headers received (1)");
				return;
			}

			// Header text is decoded as ASCII from the start of the buffer up to that index,
			// without the blank line.
			string headersString = Encoding.ASCII.GetString(m_Connection.Buffer, 0, headersFinishPos);

			string[] headersLines = headersString.Split("\r\n");

			if (headersLines.Length == 0)
			{
				HandleError((HttpStatusCode)(-1), "Invalid headers received (2)");
				Logger.Log(ELogLevel.Error, headersString);
				return;
			}

			// A status line such as "HTTP/1.1 200 OK" splits into the version, the code and the
			// reason words; only the first two are used.
			string[] statusLine = headersLines[0].Split(' ');

			if (statusLine.Length < 2)
			{
				HandleError((HttpStatusCode)(-1), "Invalid headers received (3)");
				Logger.Log(ELogLevel.Error, headersString);
				return;
			}

			if (statusLine[0].Equals("HTTP/1.1", StringComparison.OrdinalIgnoreCase))
				ProtocolVersion = HttpVersion.Version11;
			else
			{
				HandleError((HttpStatusCode)(-1), "Unsuported protocol version " + statusLine[0]);
				return;
			}

			int statusCode;
			if (int.TryParse(statusLine[1], out statusCode))
				StatusCode = (HttpStatusCode)statusCode;
			else
			{
				HandleError((HttpStatusCode)(-1), "Failed to parse status code " + statusLine[1]);
				return;
			}

			// Responses with a 1xx, 204 or 304 code, and responses to HEAD, carry no body,
			// whatever their headers say.
			HasBody = (int)StatusCode >= 200 &&
				StatusCode != HttpStatusCode.NoContent &&
				StatusCode != HttpStatusCode.NotModified &&
				m_Request.Method != BNetHttpRequest.EMethod.HEAD;

			for (int i = 1; i < headersLines.Length; i++)
			{
				string line = headersLines[i];
				// Each header line needs a colon followed by a space; a line such as "Name:value"
				// stops parsing.
				int sepPosition = line.IndexOf(": ");
				
				if (sepPosition == -1)
				{
					HandleError((HttpStatusCode)(-1), "Invalid headers received (4)");
					Logger.Log(ELogLevel.Error, headersString);
					return;
				}

				string name = line.Substring(0, sepPosition).Trim();
				string value = line.Substring(sepPosition + 2).Trim();

				// A repeated header, such as Set-Cookie, keeps its last value.
				m_HeadersStore[name] = value;
			}

			string contentLength;
			string transferEncoding;

			// Chunked transfer takes precedence over Content-Length when both are present.
			if (m_HeadersStore.TryGetValue("Transfer-Encoding", out transferEncoding) && transferEncoding.Equals("chunked", StringComparison.OrdinalIgnoreCase))
			{
				m_ChunkedEncoding = true;
			}
			else if (m_HeadersStore.TryGetValue("Content-Length", out contentLength))
			{
				ulong number;

				if (ulong.TryParse(contentLength, out number) == true)
				{
					m_ContentLength = number;

					if (m_OutputStream != null && m_OutputStream is MemoryStream outputMemoryStream)
					{
						try
						{
							// Preallocates memory for the declared length. If setting it fails,
							// for example with a value over int range, the failure is ignored and
							// the stream grows as it is written.
							outputMemoryStream.Capacity = (int)m_ContentLength.Value;
						}
						catch (Exception e)
						{

						}
					}
				}
				else
				{
					HandleError((HttpStatusCode)(-1), "Invalid Content-Length header");
					return;
				}
			}

			// Moves past the blank line, so the next byte is the first body byte for HandleBody.
			m_BufferPosition = headersFinishPos + s_HeaderEnding.Length;
		}

		/// <summary>
		/// Consumes the body bytes in the buffer. It returns true only in chunked mode when
		/// unconsumed bytes remain, so the caller runs it again without reading the socket.
		/// </summary>
		bool HandleBody()
		{
			if (HasBody == false)
				return false;

			if (m_ChunkedEncoding)
			{
				if (!m_IsInChunkedSection)
				{
					// A chunk starts with a hex size line ended by CRLF; if that line is split
					// across reads, one more read is tried.
					int lineEnd = Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_LineEnding);

					if (lineEnd == -1)
					{
						ReadFromStream();

						lineEnd = Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_LineEnding);

						if (lineEnd == -1)
						{
							HandleError((HttpStatusCode)(-1), "Received mal-formed chunk data");
							return false;
						}
					}

					string hexa = Encoding.ASCII.GetString(m_Connection.Buffer, m_BufferPosition, lineEnd - m_BufferPosition);

					try
					{
						// Example: "1a" gives 26 bytes. Chunk extensions after a semicolon fail to
						// parse here and count as mal-formed.
						m_CurrentChunkSize = Convert.ToUInt64(hexa, 16);
					}
					catch (Exception)
					{
						HandleError((HttpStatusCode)(-1), "Received mal-formed data chunk size");
						return false;
					}

					m_CurrentChunkReceived = 0;
					m_IsInChunkedSection = true;

					m_BufferPosition = lineEnd + s_LineEnding.Length;

					// A size of zero marks the last chunk; if the CRLF after it is already in the
					// buffer, the body ends here.
					if (m_CurrentChunkSize == 0)
					{
						lineEnd = Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_LineEnding);

						if (lineEnd != -1)
						{
							m_BufferPosition = lineEnd + s_LineEnding.Length;
							m_ChunkedLastReceived = true;
							return false;
						}
					}

					if (m_OutputStream != null && m_OutputStream is MemoryStream outputMemoryStream)
					{
						try
						{
							outputMemoryStream.Capacity += (int)m_CurrentChunkSize;
						}
						catch (Exception e)
						{

						}
					}
				}

				int bufferLeft = m_BufferLastRead - m_BufferPosition;
				ulong chunkLeft = m_CurrentChunkSize - m_CurrentChunkReceived;

				// Takes the smaller of what the buffer holds and what the chunk still needs.
				// Example: a 100-byte chunk with 40 received and 80 bytes buffered takes 60, which
				// leaves 20 bytes for the next line.
				ulong chunkToRead = Math.Min((ulong)bufferLeft, chunkLeft);

				if (chunkToRead > 0)
				{
					m_ReceivedDataLength += chunkToRead;
					m_CurrentChunkReceived += chunkToRead;

					if (m_OutputStream != null)
						m_OutputStream.Write(m_Connection.Buffer, m_BufferPosition, (int)chunkToRead);

					if (m_ProgressDelegate != null)
						try
						{
							// Chunked bodies have no known total, so null is passed as the size.
							// Exceptions from the callback are swallowed.
							m_ProgressDelegate?.Invoke(m_ReceivedDataLength, null);
						}
						catch (Exception e)
						{

						}

					m_BufferPosition += (int)chunkToRead;
				}

				// A finished chunk must be followed by CRLF; one read is tried when fewer than two
				// bytes remain.
				if (m_CurrentChunkSize - m_CurrentChunkReceived == 0)
				{
					if (m_BufferLastRead - m_BufferPosition < s_LineEnding.Length)
						ReadFromStream();

					if (m_BufferLastRead - m_BufferPosition < s_LineEnding.Length)
					{
						HandleError((HttpStatusCode)(-1), "Received mal-formed chunk termination");
						return false;
					}

					if (Search(m_Connection.Buffer, m_BufferPosition, m_BufferLastRead, s_LineEnding) == -1)
					{
						HandleError((HttpStatusCode)(-1), "Received mal-formed chunk termination");
						return false;
					}

					m_BufferPosition += s_LineEnding.Length;
					m_IsInChunkedSection = false;
					// The zero-size chunk ends the body, also when its CRLF came in a later read.
					m_ChunkedLastReceived = m_CurrentChunkSize == 0;
				}

				return m_BufferLastRead - m_BufferPosition > 0;
			}
			else
			{
				// Without chunking, every buffered byte counts as body; ReadFromStream stops
				// reading once the count reaches Content-Length.
				int bufferLeft = m_BufferLastRead - m_BufferPosition;

				m_ReceivedDataLength += (ulong)bufferLeft;

				if (m_OutputStream != null)
					m_OutputStream.Write(m_Connection.Buffer, m_BufferPosition, bufferLeft);

				if (m_ProgressDelegate != null)
					try
					{
						m_ProgressDelegate?.Invoke(m_ReceivedDataLength, m_ContentLength);
					}
					catch(Exception e) { }

				m_BufferPosition += bufferLeft;
			}

			return false;
		}

		/// <summary>
		/// Moves unconsumed bytes to the start of the buffer by way of BufferAlt, then reads into
		/// the space after them. It returns false when the stream gives no bytes or, after the
		/// headers, when nothing more is expected.
		/// </summary>
		bool ReadFromStream()
		{
			int positionInBuffer = 0;
			int maxToRead = m_Connection.Buffer.Length;

			if (m_BufferLastRead - m_BufferPosition > 0)
			{
				Array.Copy(m_Connection.Buffer, m_BufferPosition, m_Connection.BufferAlt, 0, m_BufferLastRead - m_BufferPosition);
				Array.Copy(m_Connection.BufferAlt, 0, m_Connection.Buffer, 0, m_BufferLastRead - m_BufferPosition);

				positionInBuffer = m_BufferLastRead - m_BufferPosition;
				maxToRead = m_Connection.Buffer.Length - positionInBuffer;
			}
			else
			{
				m_BufferLastRead = 0;
			}

			m_BufferPosition = 0;

			if (m_HeadersParsed == false)
			{
				m_BufferLastRead = m_Connection.SocketStream.Read(m_Connection.Buffer, positionInBuffer, maxToRead) + positionInBuffer;
				// Read returns 0 at the end of the stream, so an unchanged count means the peer
				// closed the connection.
				return m_BufferLastRead != positionInBuffer;
			}
			else
			{
				if (m_ChunkedEncoding && m_ChunkedLastReceived)
					return false;

				// A comparison with a null m_ContentLength is false, so a body with neither a
				// length nor chunking is read until the stream ends.
				if (HasBody == false || m_ReceivedDataLength >= m_ContentLength)
					return false;

				m_BufferLastRead = m_Connection.SocketStream.Read(m_Connection.Buffer, positionInBuffer, maxToRead) + positionInBuffer;

				return m_BufferLastRead != positionInBuffer;
			}
		}

		/// <summary>
		/// Status -1 marks a local failure rather than a server code; clearing m_Continue ends the
		/// read loop after the current step.
		/// </summary>
		internal void HandleError(HttpStatusCode p_StatusCode, string p_Reason, Exception p_LastException = null)
		{
			StatusCode = p_StatusCode;
			ReasonPhrase = p_Reason;
			LastException = p_LastException;
			m_Continue = false;
		}

		/// <summary>
		/// Returns the index in p_Src of the first match of p_Pattern that starts at or after
		/// p_SrcPosition and fits before p_SrcSize, or -1. It tests the first byte, then the rest
		/// from the end. Example: CRLF at 10 and 11 with a size of 12 gives 10.
		/// </summary>
		private static int Search(byte[] p_Src, int p_SrcPosition, int p_SrcSize, byte[] p_Pattern)
		{
			int maxFirstCharSlot = p_SrcSize - p_Pattern.Length + 1;
			for (int i = p_SrcPosition; i < maxFirstCharSlot; i++)
			{
				if (p_Src[i] != p_Pattern[0])
					continue;

				for (int j = p_Pattern.Length - 1; j >= 1; j--)
				{
					if (p_Src[i + j] != p_Pattern[j])
						break;

					if (j == 1)
						return i;
				}
			}
			return -1;
		}
	}
}
