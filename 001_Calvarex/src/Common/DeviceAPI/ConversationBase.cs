using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calvarex.Common.Utilities;
using Calvarex.Common.LFA;
using System.IO;

namespace Calvarex.Common.DeviceAPI
{
	/// <summary>
	/// Base class for all conversations with a Device.
	/// </summary>
	public abstract class ConversationBase
	{
		#region Public Methods
		/// <summary>
		/// Starts the conversation.
		/// </summary>
		/// <param name="connection">The connection made to the device.</param>
		/// <returns>True if the conversation completed successfully; otherwise false.</returns>
		public bool Run(DeviceConnection connection)
		{
			this.connection = connection;
			stream = connection.Stream;
			notificationReceivedCallback = new NotificationReceivedCallback(connection.NotificationReceived);
			bool result = RunConversation();

			// Clearing the stream after the run means a later IssueCommand on this instance writes
			// nothing until Run is called again.
			stream = null;

			return result;
		}

		protected Response Response
		{
			get;
			set;
		}

		protected DeviceConnection Connection
		{
			get
			{
				return (this.connection);
			}
		}
		#endregion

		#region Public Delegates
		public delegate void NotificationReceivedCallback(Notification notification);
		#endregion

		#region Protected Methods
		protected abstract bool RunConversation();

		/// <summary>
		/// Issues the provided command.
		/// </summary>
		/// <param name="command">The command instance to issue.</param>
		protected void IssueCommand(Command command)
		{
            //do not log lfa file transfer commands
            if (! (command is WriteFileCommand))
                    Logger.Debug("Issuing Command: {0}, {1}", command.GetType().ToString(), BitConverter.ToString(command.Bytes).Replace('-', ' '));

			lastCommand = command;
			// Cleared so a reply from an earlier command cannot be taken as the reply to this one.
			this.Response = null;
			if (stream != null)
			{
				stream.Write(command.Bytes, 0, command.Bytes.Length);
			}
		}

		/// <summary>
		/// Blocks waiting for a response from the device.
		/// </summary>
		/// <param name="timeout">Milliseconds to wait for the response.</param>
		/// <param name="retries">Number of retries already made.</param>
		/// <param name="ignoreTimeout">When true, no exception is thrown if no response arrives in time.</param>
		protected void WaitForResponse(int timeout = 10000, int retries = 0, bool ignoreTimeout = false)
		{
			// NOTE: ReadTimeout has no affect on SerialPorts, and CanTimeout will return false.  
			// In these cases we rely on the timed wait below for the timeout mechanism for polled SerialPorts
			if (this.stream.CanTimeout && !(this.stream is Utilities.Streams.WiSnapNetworkStream))
			{
				// The same timeout is applied to stream reads where supported, so a blocking Read
				// cannot outlast the wait below.
				this.stream.ReadTimeout = timeout;
			}

			CancellationTokenSource cancelToken = new CancellationTokenSource(timeout);
			// The read loop ends when a response is queued, the token expires, or a notification
			// arrives while breakOnNotification is set. Read itself blocks, so the token is only
			// checked between reads.
			BlockReadingBytes(cancelToken.Token).Wait(timeout);

			if (this.responseQueue.Count > 0)
			{
				this.Response = responseQueue.Dequeue();
				
				// If we got a response, and the response is a NAK w/ reason code 3 (missed message content), retry the last command 
				NAKResponse nakResponse = this.Response as NAKResponse;
				// The retry counter is passed down the recursive call, so the last command is
				// resent at most MAX_RETRIES (5) times before the NAK is left as the Response.
				if ((nakResponse != null) && (nakResponse.NAKReason == DeviceConstants.NAKReasonCode.MessageIncomplete) && (retries < ConversationBase.MAX_RETRIES))
				{
					retries++;
					Logger.Warn("MessageIncomplete NAK received. Retrying call (Attempt {0} of {1})", retries, ConversationBase.MAX_RETRIES);
					this.IssueCommand(this.lastCommand);
					// The retry always raises a timeout if no reply comes, even when the caller
					// asked to ignore timeouts.
					WaitForResponse(timeout, retries, false);
				}

				// don't retry on message unrecognized -- message isn't supported by the device
				if ((nakResponse != null) && (nakResponse.NAKReason == DeviceConstants.NAKReasonCode.MessageUnrecognized))
				{
					Logger.Warn("MessageUnrecognized NAK received. Command {0} is not recognized.", this.lastCommand.GetType().ToString());
					// Thrown to the caller, since resending a command the device does not
					// recognise cannot succeed.
					throw new NotSupportedException("MessageUnrecognized NAK received. Command " + lastCommand.GetType().ToString() + " is not recognized.");
				}
			}
			else if (!ignoreTimeout)
			{
				Logger.Warn("Timeout waiting for response Device {0}", this.connection.Serial);
				this.LogBuffer();
				// Any partial frame is dropped on timeout so its bytes are not joined to the next
				// reply.
				this.inputBuffer.Clear();
				throw new TimeoutException("No response was received from the Device within the timeout period.");
			}
		}
		#endregion

		#region Private Methods
		private async Task BlockReadingBytes(CancellationToken cancelToken)
		{
			this.notificationReceived = false;
			//While no data is available on the stream, stay in a tight loop and wait
			while (this.responseQueue.Count == 0 && !cancelToken.IsCancellationRequested)
			{
				// read bytes from the stream
				byte[] tempInputBuffer = new byte[ConversationBase.INPUT_BUFFER_SIZE];

				int bytesRead = this.stream.Read(tempInputBuffer, 0, ConversationBase.INPUT_BUFFER_SIZE);
				if (bytesRead > 0)
				{
					// Trimmed to the count actually read so unused zero bytes never reach the
					// frame parser.
					Array.Resize(ref tempInputBuffer, bytesRead);
					this.HandleBytes(tempInputBuffer);
					if (this.notificationReceived && this.breakOnNotification)
					{
						break;
					}
				}
				else
				{
					await Task.Yield();
				}
			}
			return;
		}

		private void HandleBytes(byte[] bytes)
		{
			//Buffer the received bytes
			this.inputBuffer.AddRange(bytes);

			//Detect whether or not there is any Response in the buffer
			int startIndex;
			int count;
			// More than one frame can arrive in a single read, so frames are parsed until none is
			// complete. A trailing partial frame stays buffered for the next read.
			while (ResponseFactory.ResponseExists(inputBuffer, out startIndex, out count))
			{
				//Payload range is startIndex to count
				byte[] payload = inputBuffer.GetRange(startIndex, count).ToArray();
				
				Response response = ResponseFactory.Create(payload, this.connection.ProtocolVersion);
				if (response != null)
				{
					//Queue the responses
					if (!(response is KeepAliveResponse))
					{
						// Keep-alives refresh LastResponseTime but are never queued, so they never
						// end a wait for a real reply.
						this.responseQueue.Enqueue(response);
					}

					this.connection.LastResponseTime = DateTime.UtcNow;
					
					//do not log lfa file transfer responses
					bool shouldLog = true;
					if ((response is ReadFileResponse) || (response is WriteFileResponse))
						shouldLog = false;

					if (response is KeepAliveResponse)
						shouldLog = false;
						
					if (shouldLog)
						Logger.Debug("Response received: {0}, {1}", response.GetType().ToString(), Util.GetHexString(payload));
				}
				else
				{
					// A payload that is not a response is tried as an unsolicited device
					// notification, which is passed to the connection instead of the queue.
					Notification notification = ResponseFactory.CreateNotification(payload, this.connection.ProtocolVersion);
					if (notification != null)
					{
						Logger.Debug("Notification received: {0}, {1}", notification.GetType(), Util.GetHexString(payload));
						this.notificationReceivedCallback.Invoke(notification);
						// Setting this lets the read loop stop early when breakOnNotification is
						// set.
						this.notificationReceived = true;
					}
					else
					{
						StringBuilder sb = new StringBuilder();
						foreach (byte b in payload)
						{
							sb.Append(b.ToString("X2") + " ");
						}
						Logger.Error("Null Response received: {0}", sb.ToString());
					}
				}
				//Discard the extraneous bytes
				if (startIndex != 0)
				{
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < startIndex; i++)
						sb.Append(this.inputBuffer[i].ToString("X2") + " ");

					Logger.Debug("Discarding bytes: " + sb.ToString());
				}

				//Clean Up the Payload
				this.inputBuffer.RemoveRange(0, startIndex + count);
			}
		}

		private void LogBuffer()
		{
	
		}

		protected bool RunSubConversation(ConversationBase conversation)
		{         
			// The sub-conversation shares this connection and stream, and returns false when no
			// connection has been set.
			return ((this.connection != null) && (conversation.Run(this.connection)));
		}
		#endregion

		#region Events
		public delegate void ProgressChangedHandler(string label, int percent);
		public event ProgressChangedHandler ProgressChanged;

		/// <summary>
		/// Call this method to raise the event and notify subscribers.
		/// </summary>
		/// <param name="label">Progress status text value.</param>
		/// <param name="percent">Progress percent value.</param>
		protected void OnProgressChanged(String label, int percent)
		{
			// Checked so raising progress with no subscribers is a no-op.
			if (null != ProgressChanged)
			{
				ProgressChanged(label, percent);
			}
		}
		#endregion
		#region Private Fields
		protected NotificationReceivedCallback notificationReceivedCallback;
		private Command lastCommand;
		private const int INPUT_BUFFER_SIZE = 8192;
		private const int MAX_RETRIES = 5;
		protected bool breakOnNotification = false;

		private bool notificationReceived = false;
		private List<byte> inputBuffer = new List<byte>();
		private Queue<Response> responseQueue = new Queue<Response>();
		private DeviceConnection connection;
		private Stream stream;
		#endregion
	}
}
